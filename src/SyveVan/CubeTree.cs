/*
 * Wraps a native octree of cubes that lives behind CubetreePtr. Constructors build it from a mesh,
 * from a file, or from a file while rebinding stored node attachments. Most instance operations
 * run between EnterFrame and ExitFrame, which hold the read side of the native gate in bind_ only
 * while the native call runs: querying triangles and bounds, subtracting or adding geometry,
 * setting attachments, and comparing against an ideal mesh. Dispose and the detach methods must
 * run outside every frame on the calling thread. Disposal can be queued on a static serial task
 * chain, and static properties set the native triangle and rendering cache caps in megabytes.
 */
using CubeTreeDemo;
using Hi.Collision;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Disp;
using SyraVo;
using Hi.Licenses;
using Hi.Native;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SyveVan {
///<summary>八叉立方树。
///</summary>
public partial class CubeTree : IDisposable, IDisplayee, IExpandToBox3d, ICollidee, ICollidable, IGetCollidable {
/// <summary>
/// Library name used by every DllImport in this class.
/// </summary>
private const string hi_core_dll_name = "core.dll";
public const string KeyDll = "hi-key.dll";
/// <summary>
/// Grid width used by the test helpers and by RunSmokeTest.
/// </summary>
public const double defaultPreferredGridWidth = 0.0625;
/// <summary>
/// Read-status codes from cube_tree__read_status. throw_if_failed_to_read_file_internal turns 1 and
/// 2 into InvalidDataException and any other nonzero value into IOException.
/// </summary>
private const int readStatusOk = 0;
private const int readStatusInvalid = 1;
private const int readStatusCorrupted = 2;
/// <summary>
/// When geom_compare_wires_stoppable returns this status, Diff warns and returns early, without
/// resetting attachments or freeing the display cache.
/// </summary>
private const int diffStatusNoGeomEngine = 1;

/// <summary>
/// Passed to and from native code by value, so the field order must match the native struct. The
/// properties test single bits of RelationMask.
/// </summary>
public struct TriWireRelationInterop {
    public int RelationMask;
    public double Pos0;
    public double Pos1;
    public int CachedPosCornerStateMask;
    /// <summary>
    /// Bit 8 (value 256) of RelationMask, where bit 9 (512) and bit 7 (128) back the next two
    /// properties.
    /// </summary>
    public bool IsParallel => (RelationMask & 256) != 0;
    public bool IsUnparallel => (RelationMask & 512) != 0;
    public bool IsOutside => (RelationMask & 128) != 0;
}

/// <summary>
/// One node reported by TryGetInfEdgeCutsInfo: a copy of the node box plus the indices read from
/// the native index array.
/// </summary>
public class InfNodeInfo {
    public box3d_t Box {
        get { return box; }
        set { box = value; }
    }
    public List<int> InfEdgeIndices { get { return infEdgeIndices; } }
    box3d_t box;
    readonly List<int> infEdgeIndices = new List<int>();
}

/// <summary>
/// One defect node produced by ToDefectNodeInfo from the arguments of a native DefectNodeCallback:
/// box, level, and one TriWireInfo per reported triangle and wire pair.
/// </summary>
public class DefectNodeInfo {
    public class TriWireInfo {
        public tri3d_t Tri {
            get { return tri; }
            set { tri = value; }
        }
        public int EdgeIndex {
            get { return edgeIndex; }
            set { edgeIndex = value; }
        }
        public TriWireRelationInterop TriWireRelation {
            get { return triWireRelation; }
            set { triWireRelation = value; }
        }
        tri3d_t tri;
        int edgeIndex;
        TriWireRelationInterop triWireRelation;
    }

    public box3d_t Box {
        get { return box; }
        set { box = value; }
    }
    public int Level {
        get { return level; }
        set { level = value; }
    }
    public List<TriWireInfo> TriWireInfos { get { return triWireInfos; } }
    box3d_t box;
    int level;
    readonly List<TriWireInfo> triWireInfos = new List<TriWireInfo>();
}

/// <summary>
/// Element type of the array that DefectNodeCallback receives through a pointer. Structs are laid
/// out sequentially by default, so the field order here sets the stride and offsets that are read.
/// </summary>
public struct DefectTriWireInfoInterop {
    public tri3d_t Tri;
    public int EdgeIndex;
    public TriWireRelationInterop TriWireRelation;
}


///<summary>指向C++中CubeTree的指针。
///CubeTree是否线程安全犹未可知。
///</summary>
public IntPtr CubetreePtr { get; private set; }

#region DLL function imports
/// <summary>
/// Returns the new native tree pointer. The progress delegate is called from native code during the
/// build, and the stop token pointer lets native code stop early.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__new))]
static extern IntPtr cube_tree__new(IntPtr stlPtr, double expectedResolution, IntPtr stopToken, 
    NativeProgresses.report_progress_func_t progress = default);
/// <summary>
/// Same build as cube_tree__new, but onDefect is also called once for each defect node found.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__new_with_defect_infos))]
static extern IntPtr cube_tree__new_with_defect_infos(IntPtr cStl, double preferredGridWidth,
    IntPtr stopToken, NativeProgresses.report_progress_func_t progress, DefectNodeCallback onDefect);
/// <summary>
/// box_p points to one box, and triWireInfos points to triWireCount consecutive elements.
/// </summary>
private unsafe delegate void DefectNodeCallback(
box3d_t* box_p, int level, DefectTriWireInfoInterop* triWireInfos, long triWireCount);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__delete))]
static extern void cube_tree__delete(IntPtr cSelfCubeTree);
/// <summary>
/// The file name is passed as UTF-8 bytes that end in a zero byte. See
/// StringUtil.ToUtf8NullTerminatedBytes at the call sites.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__new_by_file),
    CallingConvention = CallingConvention.Cdecl)]
static extern IntPtr cube_tree__new_by_file(byte[] utf8FileNameWithNullTerminator);
/// <summary>
/// nodeAttachKeys and nodeAttachMs are parallel arrays, and only their first count entries are
/// used. unknownAttachM is the fallback attachment, and stats is written by native code.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__new_by_file_rebound),
    CallingConvention = CallingConvention.Cdecl)]
static extern IntPtr cube_tree__new_by_file_rebound(byte[] utf8FileNameWithNullTerminator,
    IntPtr[] nodeAttachKeys, IntPtr[] nodeAttachMs, nuint count, IntPtr unknownAttachM,
    out CubeTreeRebindStats stats);
/// <summary>
/// Status of the last file load, checked right after cube_tree__new_by_file or its rebound variant.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__read_status))]
static extern int cube_tree__read_status(IntPtr cSelfCubeTree);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__reference_size))]
static extern double cube_tree__reference_size(IntPtr cSelfCubeTree);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__set_reference_size_mm))]
[return: MarshalAs(UnmanagedType.I1)]
static extern bool cube_tree__set_reference_size_mm(IntPtr cSelfCubeTree, double value);
/// <summary>
/// Returns false on a failed write. TryWriteFile turns false into IOException.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__write_to_checked),
    CallingConvention = CallingConvention.Cdecl)]
[return: MarshalAs(UnmanagedType.I1)]
static extern bool cube_tree__write_to_checked(
    IntPtr cSelfCubeTree, byte[] utf8Bytes_FileNameWithNullTerminator);
/// <summary>
/// Enlarges refBox in place to take in the tree's bounds.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__ExpandToBox3d),
    CallingConvention = CallingConvention.Cdecl)]
static extern void cube_tree__ExpandToBox3d(IntPtr cSelfCubeTree, ref box3d_t refBox);
/// <summary>
/// tris_trace is called once per triangle with a reference to the native triangle.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__get_tris))]
static extern IntPtr cube_tree__get_tris(
    IntPtr cSelfCubeTree, double resolution, TriCallback tris_trace);
/// <summary>
/// trisNativeArrayTrace is called with a pointer and a triangle count. Each triangle takes 15
/// doubles, as copied in GetRgbTrisNativeArray.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__get_rgb_tris))]
static extern void cube_tree__get_rgb_tris(
    IntPtr cSelfCubeTree, double resolution, RgbTriCallback trisNativeArrayTrace);

/// <summary>
/// Balanced variant. GetRgbTrisNativeArray always passes 1 as balanceLevelDelta, and balanceStats
/// is written by native code.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__get_export_rgb_tris))]
static extern void cube_tree__get_export_rgb_tris(
    IntPtr cSelfCubeTree, double resolution, int balanceLevelDelta, RgbTriCallback trisNativeArrayTrace,
    out CubeTreeBalanceStats balanceStats);

[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__get_grid_width))]
static extern double cube_tree__get_grid_width(IntPtr cSelfCubeTree);
/// <summary>
/// The returned pointer is wrapped in UnmanagedSubstraction. The two overloads below take cached
/// triangles or an InitStickConvex plus a transform.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__substract_by_stl3d))]
static extern IntPtr cube_tree__substract_by_stl3d(IntPtr cSelfCubeTree, IntPtr cutStlPtr,
    double preferredCubeWidth, bool isBuildContactContours, bool isAggressiveCut);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__substract_by_cached_tris))]
static extern IntPtr cube_tree__substract_by_cached_tris(IntPtr cSelfCubeTree, IntPtr cBufferedTrisPtr,
    double preferredCubeWidth, bool isBuildContactContours, bool isAggressiveCut);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__substract_by_init_stick_convex))]
static extern IntPtr cube_tree__substract_by_init_stick_convex(IntPtr cSelfCubeTree, IntPtr cInitStickConvex,
    ref mat4d_t refTransformation, double preferredCubeWidth,
    bool isBuildContactContours, bool isAggressiveCut);
/// <summary>
/// The returned pointers of this family are wrapped in UnmanagedAddition.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__add_by_stl3d))]
static extern IntPtr cube_tree__add_by_stl3d(IntPtr cSelfCubeTree, IntPtr cAdderStlPtr,
    double preferredCubeWidth, bool isBuildContactContours, bool isAggressiveAdd);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__add_by_cached_tris))]
static extern IntPtr cube_tree__add_by_cached_tris(IntPtr cSelfCubeTree, IntPtr cBufferedTrisPtr,
    double preferredCubeWidth, bool isBuildContactContours, bool isAggressiveAdd);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__add_by_stl3d_with_defect_infos))]
static extern IntPtr cube_tree__add_by_stl3d_with_defect_infos(IntPtr cSelfCubeTree, 
    IntPtr cAdderStlPtr, double preferredCubeWidth,
    bool isBuildContactContours, bool isAggressiveAdd, DefectNodeCallback onDefect);
/// <summary>
/// RebuildAttach uses the reset entry point, UpdateAttach uses the if-null entry point, and Diff
/// uses cube_node__set_attachment on single nodes.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__reset_attachment))]
static extern void cube_tree__reset_attachment(IntPtr cSelfCubeTree, IntPtr attachmentM);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__set_attachment_if_null))]
static extern void cube_tree__set_attachment_if_null(IntPtr cSelfCubeTree, IntPtr attachmentM);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_node__set_attachment))]
static extern void cube_node__set_attachment(IntPtr cSelfCubeNode, IntPtr attachmentM);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__remove_fly_piece))]
static extern void cube_tree__remove_fly_piece(IntPtr cSelfCubeTree);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__contains_inf_edge_cuts))]
[return: MarshalAs(UnmanagedType.I1)]
static extern bool cube_tree__contains_inf_edge_cuts(IntPtr cSelfCubeTree);
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__get_inf_edge_cuts_info))]
static extern void cube_tree__get_inf_edge_cuts_info(
    IntPtr cSelfCubeTree, InfNodeCallback infEdgeCutTrace);
/// <summary>
/// box_p points to one box, and infEdgeIndices points to infEdgeCount ints.
/// </summary>
private unsafe delegate void InfNodeCallback(
box3d_t* box_p, int* infEdgeIndices, long infEdgeCount);
/// <summary>
/// A zero result makes the constructor and every Substract and Add overload throw
/// UnauthorizedAccessException with NativeLicenseText.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(Cbtr_GetRemainedStep))]
static extern int Cbtr_GetRemainedStep();
/// <summary>
/// Writes up to length characters of ANSI text into returnValue.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(Cbtr_ToString),
    CharSet = CharSet.Ansi)]
static extern void Cbtr_ToString(System.Text.StringBuilder returnValue, int length);
/// <summary>
/// A nonzero result means the feature passes, as read by HasCubeTreeSession.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(locker__pass))]
static extern int locker__pass(AuthFeature feature);

/// <summary>tris 缓存上限，单位字节。</summary>
[DllImport(hi_core_dll_name, EntryPoint = "cbtr__set_tris_cache_cap_bytes")]
static extern void cbtr__set_tris_cache_cap_bytes(ulong cap_bytes);

/// <summary>tris 缓存当前占用字节。</summary>
[DllImport(hi_core_dll_name, EntryPoint = "cbtr__get_tris_cache_bytes")]
static extern ulong cbtr__get_tris_cache_bytes();

/// <summary>清空 tris 缓存。</summary>
[DllImport(hi_core_dll_name, EntryPoint = "cbtr__clear_cube_tris_cache_buf")]
static extern void cbtr__clear_cube_tris_cache_buf();

/// <summary>
/// The rendering cap is set and read in bytes. DispCacheMb converts it to megabytes.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = "cbtr__set_rendering_cap")]
static extern void cbtr__set_rendering_cap(ulong cap_bytes);
[DllImport(hi_core_dll_name, EntryPoint = "cbtr__get_rendering_cap")]
static extern ulong cbtr__get_rendering_cap();
/// <summary>
/// Frees this tree's display cache. Reached through CleanDispCachee.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__free_disp_cache))]
static extern void cube_tree__free_disp_cache(IntPtr cSelfCubeTree);
[DllImport(hi_core_dll_name, EntryPoint = "cbtr__clear_drawing_cache_buf")]
static extern void cbtr__clear_drawing_cache_buf();
/// <summary>
/// Called by Diff after every compared node has been given a DiffAttachment.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(cube_tree__reset_attachments_by_attachment_priority))]
static extern void cube_tree__reset_attachments_by_attachment_priority(IntPtr cSelfCubeTree);
#endregion DLL function imports

/// <summary>
/// Builds a colored unit-box tree and copies its RGB triangles. Each 15-double record is widened to
/// 27 doubles, three blocks of nine: the record's leading six values followed by the coordinates of
/// vertex 1, 2 and 3. This is the layout given to Drawing with Stamp.RgbTriangle. The tree and
/// attachment are disposed before the loop, which reads only the managed copy.
/// </summary>
static void test_native_call() {
    var cube_tree = new CubeTree(new Stl(box3d_t.UnitBox), defaultPreferredGridWidth
               , CancellationToken.None, null);
    var attachment = new CbtrPickable();
    attachment.Rgb = new vec3d_t(1, 0, 0);
    cube_tree.UpdateAttach(attachment);
    double[] rgb_tris_array = cube_tree.GetRgbTrisNativeArray(0);
    cube_tree.Dispose();
    attachment.Dispose();
    // For example, 180 values give 12 triangles and a 324-value output. For triangle i, source
    // offsets 6..8, 9..11 and 12..14 land at i*27+6, i*27+15 and i*27+24.
    int triCount = rgb_tris_array.Length / 15;
    double[] triGeometryArray = new double[triCount * 9*3];
    for(int i = 0; i < triCount; ++i){
        triGeometryArray[i*27 + 0] = rgb_tris_array[i*15 + 0];
        triGeometryArray[i*27 + 1] = rgb_tris_array[i*15 + 1];
        triGeometryArray[i*27 + 2] = rgb_tris_array[i*15 + 2];
        triGeometryArray[i*27 + 3] = rgb_tris_array[i*15 + 3];
        triGeometryArray[i*27 + 4] = rgb_tris_array[i*15 + 4];
        triGeometryArray[i*27 + 5] = rgb_tris_array[i*15 + 5];
        triGeometryArray[i*27 + 6] = rgb_tris_array[i*15 + 6];
        triGeometryArray[i*27 + 7] = rgb_tris_array[i*15 + 7];
        triGeometryArray[i*27 + 8] = rgb_tris_array[i*15 + 8];

        // The second block repeats the same six leading values and then takes vertex two.
        triGeometryArray[i*27 + 9] = rgb_tris_array[i*15 + 0];
        triGeometryArray[i*27 + 10] = rgb_tris_array[i*15 + 1];
        triGeometryArray[i*27 + 11] = rgb_tris_array[i*15 + 2];
        triGeometryArray[i*27 + 12] = rgb_tris_array[i*15 + 3];
        triGeometryArray[i*27 + 13] = rgb_tris_array[i*15 + 4];
        triGeometryArray[i*27 + 14] = rgb_tris_array[i*15 + 5];
        triGeometryArray[i*27 + 15] = rgb_tris_array[i*15 + 9];
        triGeometryArray[i*27 + 16] = rgb_tris_array[i*15 + 10];
        triGeometryArray[i*27 + 17] = rgb_tris_array[i*15 + 11];

        triGeometryArray[i*27 + 18] = rgb_tris_array[i*15 + 0];
        triGeometryArray[i*27 + 19] = rgb_tris_array[i*15 + 1];
        triGeometryArray[i*27 + 20] = rgb_tris_array[i*15 + 2];
        triGeometryArray[i*27 + 21] = rgb_tris_array[i*15 + 3];
        triGeometryArray[i*27 + 22] = rgb_tris_array[i*15 + 4];
        triGeometryArray[i*27 + 23] = rgb_tris_array[i*15 + 5];
        triGeometryArray[i*27 + 24] = rgb_tris_array[i*15 + 12];
        triGeometryArray[i*27 + 25] = rgb_tris_array[i*15 + 13];
        triGeometryArray[i*27 + 26] = rgb_tris_array[i*15 + 14];
    }
    var with_point_color_drawing = new Drawing(triGeometryArray
                                             , Stamp.RgbTriangle, 4);
}
static void test() { test_native_call(); }
/// <summary>
/// The subtraction runs on a pool task and the tree is returned at once, so the caller can observe
/// the tree before or after the cut. The cutter is the same unit-box Stl transformed by a mat4d_t
/// built from (0.6, 0.6, 0.6).
/// </summary>
public static void TestSimpleRemove(out CubeTree cubeTree_) {
    var stl = new Stl(box3d_t.UnitBox);
    var cube_tree = new CubeTree(stl, defaultPreferredGridWidth, CancellationToken.None, null);
    Task.Factory.StartNew(
        () => {
            Console.WriteLine("TestSimpleRemove.StartNew():TaskStart");
            stl.Transform(new mat4d_t(new vec3d_t(0.6, 0.6, 0.6)));
            var cut_stl = new NativeStl(stl);
            cube_tree.Substract(cut_stl, 0, true);
            cut_stl.Dispose();
            Console.WriteLine("TestSimpleRemove.StartNew():TaskEnd");
        });
    cubeTree_ = cube_tree;
}


/// <summary>
/// Builds the tree from a cylinder at grid 0.5, and the ideal mesh from the same cylinder rotated 5
/// degrees about X. Diff then runs in the background with radius 1.0 (twice the grid) and a color
/// range of plus or minus 0.1. Both objects are returned while the diff may still be running.
/// </summary>
public static void TestDiff(out CubeTree cubeTree_, out NativeStl idealGeom_) {
    var cylindroid = Cylindroid.GenCylinder(200, 100);
    Progress<object> progress = new Progress<object>(o => Console.WriteLine($"{o}"));
    double diff_radius = 0.5;
    var cubetree = new CubeTree(
        cylindroid.GenStl(default), diff_radius, CancellationToken.None, null);
    var ideal_stl = new NativeStl(cylindroid.GenStl(default).Transform(
        new mat4d_t(new AxisAngle4d(new vec3d_t(1, 0, 0), MathUtil.ToRad(5)))));
    Task.Factory.StartNew(
        () => {
            Console.WriteLine("开始计算");
            double diff_range = 0.1;
            var diff_attachment_list = cubetree.Diff(ideal_stl, diff_radius*2
                                , new Hi.Coloring.RangeColorRule(diff_range, -diff_range)
                                , progress);
            Console.WriteLine($"差值计算完成，共差数{diff_attachment_list.Count}");
        });
    cubeTree_ = cubetree;
    idealGeom_ = ideal_stl;
}

/// <summary>
/// Round trip: build, attach a pickable, write to a relative path, dispose, then reload through the
/// file constructor.
/// </summary>
public static CubeTree TestIO() {
    var cbtrFile = "Cyliner.scunacbtr";
    var cube_tree = new CubeTree(
        Cylindroid.UnitCylinder.GenStl(default), 0.001, CancellationToken.None, null);
    cube_tree.RebuildAttach(new UnhighlightablePickable());
    cube_tree.WriteFile(cbtrFile);
    cube_tree.Dispose();
    return new CubeTree(cbtrFile);
}
/// <summary>
/// True when either licensed feature passes locker__pass. Add and AddWithDefectInfos require it.
/// </summary>
public static bool HasCubeTreeSession {
    get {
        return locker__pass(AuthFeature.RsPrecisionAutosplit) != 0
            || locker__pass(AuthFeature.ServoWallMillSectioning) != 0; }
}

/// <summary>
/// Rejects a null NativeStl, and also one whose StlPtr is already zero.
/// </summary>
static void throw_if_null(NativeStl stl) {
    if (stl is null) { throw new ArgumentNullException(nameof(stl)); }
    if (stl.StlPtr == IntPtr.Zero)
    { throw new ObjectDisposedException(Resources.Strings.GetText225(), "NativeStl has already been disposed."); }
}

static void throw_if_no_cubetree_session() {
    if (!HasCubeTreeSession) {
        throw new UnauthorizedAccessException(LicenseText() + " support cubetree");
    }
}
#region 接口

/// <summary>
/// Returns false when the file head identifies a cube tree and throws for NotCubeTree. Any other
/// head result returns true, which tells the caller to check the native read status after loading.
/// </summary>
static bool try_read_head_or_check_new_internal(string file_path) {
    CubeTreeFileHeadCheck head_check = CubeTreeFile.CheckHead(file_path);
    switch (head_check) {
        case CubeTreeFileHeadCheck.CubeTree:
            return false;
        case CubeTreeFileHeadCheck.NotCubeTree:
            throw new InvalidDataException(
                Resources.Strings.GetText205() + file_path);
        default:
            break;
    }
    return true;
}

/// <summary>
/// Any nonzero status frees the native tree and zeroes CubetreePtr before throwing, so the object
/// whose constructor fails keeps no native pointer. The constructor throws before FetchBind, so
/// bind_ stays null.
/// </summary>
void throw_if_failed_to_read_file_internal(string filepath)
{
    int file_status = cube_tree__read_status(CubetreePtr);
    const string pre = "CubeTree: ";
    const string suf = "\n文件路径：";
    switch (file_status) {
        case readStatusOk:
            return;
        default:
            CubeTree.cube_tree__delete(CubetreePtr);
            CubetreePtr = IntPtr.Zero;
            break;
    }
    switch (file_status) {
        case readStatusInvalid:
            throw new InvalidDataException(
                pre + "打开文件失败，文件不合法。" + suf + filepath);
        case readStatusCorrupted:
            throw new InvalidDataException(
                pre + "文件数据校验失败，文件已经损坏。" + suf + filepath);
        default:
            throw new IOException(
               pre + "未知原因打开文件失败。" + suf + filepath);
    }
}

/// <summary>
/// Runs once before the type is first used and pushes the cache caps to native code: 260 MB for
/// rendering and 0 for triangles. TotalCacheMb then reports the recorded 0 plus the native
/// rendering cap.
/// </summary>
static CubeTree() {
    DispCacheMb = 260L;
    TrisCacheMb = 0L;
}

///<summary>通过设置的近似解析度，生成CubeTree。
/// <param name="stl">构建八叉树的模型面片三角集。此面片需是封闭的且不能有明显问题(面片法线异常，面片腐殖质过多...)。CubeTree借用此面片，请确保当前面片的生命周期长于CubeTree的生命周期。 </param>
/// <param name="expectedResolution">近似分辨率。此参数决定构建的CubeTree的节点比例。CubeTree的分割格子最大边长为expectedResolution，格子越小，即近似分辨率越高。如果此参数为小于0的数，那么默认每个节点包含1个三角形。</param>
/// <param name="token">用于中断建树操作的令牌。</param>
/// <param name="progress">用于实时获取进度的工具。可以给其填充要显示进度的界面。</param>
///</summary>
public CubeTree(Stl stl, double expectedResolution, CancellationToken token,
    IProgress<IProgressFraction> progress)
        : this(new NativeStl(stl), expectedResolution, true, token, progress) { }

/// <summary>
/// The bool only tells this overload apart from the public NativeStl constructor. The temporary
/// NativeStl made by the Stl overload is disposed here, after the chained constructor has returned.
/// </summary>
private CubeTree(NativeStl cStl, double preferredGridWidth, bool dummy,
     CancellationToken token, IProgress<IProgressFraction> progress)
        : this(cStl, preferredGridWidth, token, progress) {
    cStl.Dispose();
}

///<summary>通过设置的近似解析度，生成CubeTree。
/// <param name="stl">构建八叉树的模型面片三角集。此面片需是封闭的且不能有明显问题(面片法线异常，面片腐殖质过多...)。CubeTree借用此面片，请确保当前面片的生命周期长于CubeTree的生命周期。 </param>
/// <param name="preferredGridWidth">近似分辨率。此参数决定构建的CubeTree的节点比例。CubeTree的分割格子最大边长为preferredGridWidth，格子越小，即近似分辨率越高。如果此参数为小于0的数，那么默认每个节点包含1个三角形。</param>
/// <param name="token">用于中断建树操作的令牌。</param>
/// <param name="progress">用于实时获取进度的工具。可以给其填充要显示进度的界面。</param>
///</summary>
public CubeTree(NativeStl stl, double preferredGridWidth,
    CancellationToken token,
    IProgress<IProgressFraction> progress) {
    // License check before any native allocation. A zero count means no tree is created.
    if (Cbtr_GetRemainedStep() == 0) {
        throw new UnauthorizedAccessException(NativeLicenseText());
    }
    build_cube_tree_native(stl, preferredGridWidth, token, progress);
    // Must follow the build, because FetchBind hands the current CubetreePtr to
    // CubeTreeGateNative.Create.
    this.bind_ = FetchBind();
}

/// <summary>
/// Wraps the progress reporter for native calls and builds under a stop token tied to token. If
/// token was cancelled, whether or not native code stopped early, the new tree is deleted and
/// OperationCanceledException is thrown. The constructor therefore fails with no native tree left
/// behind.
/// </summary>
unsafe void build_cube_tree_native(NativeStl cStl, double preferredGridWidth, CancellationToken token,
    IProgress<IProgressFraction> progress)
{
    var progress_monitor = new NativeProgresses.report_progress_func_t(
        fraction_p => { progress?.Report(new ProgressFraction(
            new Common.NativeProgresses.NativeProgressFraction(fraction_p))); });
    // The stop token kit is disposed once cube_tree__new has returned.
    using (var stop_token_kit = StopTokenUtil.GenStopTokenKit(token)) {
        CubetreePtr = cube_tree__new(cStl.StlPtr, preferredGridWidth, stop_token_kit.StopTokenPtr,
            progress_monitor);
        if (token.IsCancellationRequested) {
            cube_tree__delete(CubetreePtr);
            CubetreePtr = IntPtr.Zero;
            token.ThrowIfCancellationRequested();
        }
    }
}

///<summary>通过文件路径构建CubeTree
///</summary>
public CubeTree(string file) {
    // The head check must come first: it throws for a file that is not a cube tree, and decides
    // whether the read status is checked below.
    bool is_need_check = try_read_head_or_check_new_internal(file);
    CubetreePtr = CubeTree.cube_tree__new_by_file(
        file is null ? null : StringUtil.ToUtf8NullTerminatedBytes( file));

    // Only checked when the head check did not already identify a cube tree file.
    if (is_need_check) { throw_if_failed_to_read_file_internal(file); }

    this.bind_ = FetchBind();
}

/// <summary>
/// Loads a tree file and remaps node attachments: each nonzero key is paired with the attachmentPtr
/// at the same index, and unmatched nodes fall back to unknown. The two inputs must have equal
/// length.
/// </summary>
public CubeTree(string file, ReadOnlySpan<IntPtr> nodeAttachKeys
    , IReadOnlyList<CbtrPickable> nodeAttachments, CbtrPickable unknown
    , out CubeTreeRebindStats stats) {
    if (nodeAttachments is null) { throw new ArgumentNullException(nameof(nodeAttachments)); }
    if (unknown is null) { throw new ArgumentNullException(nameof(unknown)); }
    if (nodeAttachKeys.Length != nodeAttachments.Count) {
        throw new ArgumentException(
            $"{nodeAttachKeys.Length}{Resources.Strings.GetText211()}{nodeAttachments.Count}{Resources.Strings.GetText212()}",
            nameof(nodeAttachKeys));
    }

    // The fallback must be a live attachment, because its pointer is handed to native code as is.
    IntPtr unknown_m = unknown.attachmentPtr;
    if (unknown_m == IntPtr.Zero) {
        throw new ArgumentException(
            "CubeTree constructor requires an HPATTACH owner for the unknown fallback path.",
            nameof(unknown));
    }

    bool is_need_check = try_read_head_or_check_new_internal(file);
    var keys = new IntPtr[nodeAttachKeys.Length];
    var slots = new IntPtr[nodeAttachKeys.Length];
    int count = 0;
    // Pairs with a zero key, a null attachment or a zero attachment pointer are dropped, and the
    // rest are packed to the front. For example, keys [a, 0, c] with attachments [x, y, null] pass
    // only (a, x) and a count of 1.
    for (int i = 0; i < nodeAttachKeys.Length; i++) {
        IntPtr key = nodeAttachKeys[i];
        IntPtr slot = nodeAttachments[i]?.attachmentPtr ?? IntPtr.Zero;
        if (key == IntPtr.Zero || slot == IntPtr.Zero) { continue; }
        keys[count] = key;
        slots[count] = slot;
        count++;
    }

    CubetreePtr = CubeTree.cube_tree__new_by_file_rebound(
        file is null ? null : StringUtil.ToUtf8NullTerminatedBytes(file),
        keys, slots, (nuint)count, unknown_m, out stats);

    if (is_need_check) { throw_if_failed_to_read_file_internal(file); }

    this.rebindStats = stats;
    // Keeps the owners of the passed pointers reachable until the native rebind has returned.
    GC.KeepAlive(nodeAttachments);
    GC.KeepAlive(unknown);
    this.bind_ = FetchBind();
}

/// <summary>
/// Null for trees made by any other constructor.
/// </summary>
public CubeTreeRebindStats? RebindStats => this.rebindStats;

/// <summary>
/// Adopts a native tree that was already built. NewWithDefectInfos uses it after its own native
/// build.
/// </summary>
CubeTree(IntPtr cubeTreePtr) {
    this.CubetreePtr = cubeTreePtr;
    this.bind_ = FetchBind();
}

/// <summary>写出 CubeTree，失败抛异常。</summary>
public void WriteFile(string file) => TryWriteFile(file);

/// <summary>写出 CubeTree；false 表示已释放或无法进入调用帧。</summary>
public bool TryWriteFile(string file) {
    ArgumentNullException.ThrowIfNull(file);
    if (!EnterFrame()) return false;
    bool ok;
    // ExitFrame runs in finally, so the frame is released before the failure is turned into an
    // exception.
    try { ok = cube_tree__write_to_checked(CubetreePtr, StringUtil.ToUtf8NullTerminatedBytes(file)); } finally { ExitFrame(); }
    if (!ok) throw new IOException(Resources.Strings.GetText216() + file + Resources.Strings.GetText217());
    return true;
}

/// <summary>
/// The buffer's capacity of 1024 is passed as the length limit to native code.
/// </summary>
internal static string NativeLicenseText() {
    var sb_license_text = new System.Text.StringBuilder(1024);
    Cbtr_ToString(sb_license_text, sb_license_text.Capacity);
    return (sb_license_text.ToString());
}

public static string LicenseText() {
    return NativeLicenseText();
}
#endregion 接口


#region IDispose
/// <summary>
/// Gate handle that wraps the native tree. It is assigned last in each constructor, so it is null
/// only on an object whose constructor threw.
/// </summary>
readonly SafeCoreHandle bind_;
readonly CubeTreeRebindStats? rebindStats;
/// <summary>
/// Frames held on this thread across every tree. ThrowIfInsideATreeFrame reads it.
/// </summary>
[ThreadStatic] static int tls_holds;
/// <summary>
/// Nesting depth of this tree's frames on each thread. Only the transition from 0 to 1 takes the
/// native read gate.
/// </summary>
readonly ThreadLocal<int> frame_holds = new();
bool is_disposed = false;
/// <summary>
/// Guards _bg_disposal and _bg_disposal_closed, so appending to the chain and closing it are
/// atomic.
/// </summary>
static readonly object _bg_disposal_lock = new object();
static Task _bg_disposal = Task.CompletedTask;
static bool _bg_disposal_closed;

public bool IsDisposed => is_disposed;
public static int NativeGateLiveCount => CubeTreeGateNative.LiveCount();
/// <summary>
/// -1 when there is no gate.
/// </summary>
public int NativeGateOwnerCount => bind_ is not null ? CubeTreeGateNative.OwnerCount(bind_) : -1;
public int NativeGateWritersWaiting => bind_ is not null ? CubeTreeGateNative.WritersWaiting(bind_) : -1;

internal static readonly SafeCoreHandle emptyNativeGate = new SafeCoreHandle(IntPtr.Zero);

/// <summary>
/// Creates the native gate for the current CubetreePtr and wraps it in a SafeCoreHandle.
/// </summary>
SafeCoreHandle FetchBind() {
    return new SafeCoreHandle(CubeTreeGateNative.Create(CubetreePtr));
}

internal SafeCoreHandle GetGate() {
    return bind_;
}

/// <summary>
/// Enters the native read gate for this tree. frame_holds counts this tree's nested frames on the
/// current thread, and the thread-static tls_holds counts the frames of all trees on it. Only the
/// outermost EnterFrame of this tree calls EnterRead, and inner calls just increment the counts.
/// This is why Diff can call CleanDispCachee while already inside a frame. Returns false when
/// disposed, when there is no gate, or when EnterRead yields zero. Every true result must be paired
/// with exactly one ExitFrame.
/// </summary>
internal bool EnterFrame() {
    // Example: the first call on a thread sees 0, enters the native gate and sets both counts to
    // 1. A nested call raises the counts to 2 without touching native code.
    if (is_disposed || bind_ is null) return false;
    if (frame_holds.Value > 0) { frame_holds.Value++; tls_holds++; return true; }
    // A zero result means the read gate was not granted. The counts stay unchanged, so no
    // ExitFrame may follow.
    if (CubeTreeGateNative.EnterRead(bind_) == IntPtr.Zero) return false;
    frame_holds.Value = 1; tls_holds++;
    return true;
}

/// <summary>
/// Must be called exactly once for each EnterFrame that returned true. The native read gate is
/// released only when this tree's depth on this thread reaches 0.
/// </summary>
internal void ExitFrame() {
    tls_holds--;
    if (--frame_holds.Value == 0) CubeTreeGateNative.ExitRead(bind_);
}

/// <summary>
/// Write-side and delete operations call this first, so they are refused with
/// LockRecursionException while the current thread holds a read frame on any tree. The message
/// includes the number of held frames.
/// </summary>
public static void ThrowIfInsideATreeFrame(string operation) {
    if (tls_holds > 0) throw new System.Threading.LockRecursionException(
        $"{operation}{Resources.Strings.GetText218()}{tls_holds}{Resources.Strings.GetText219()}");
}

/// <summary>异步卸载，返回的 Task 表示卸载完成。
/// 不阻塞调用方。</summary>
public System.Threading.Tasks.Task DisposeBackground() {
    // Each request is chained after the previous one, so queued disposals run one at a time in
    // order. ContinueWith runs whatever state the previous task ended in, and exceptions are
    // swallowed so a failed disposal does not break the chain.
    lock (_bg_disposal_lock) {
        if (!_bg_disposal_closed) {
            _bg_disposal = _bg_disposal.ContinueWith(
                _ => { try { Dispose(); } catch { } },
                CancellationToken.None, TaskContinuationOptions.RunContinuationsAsynchronously
              , TaskScheduler.Default);
            return _bg_disposal;
        }
    }
    // 后台任务链已关闭：同步析构。
    try { Dispose(); } catch { }
    return Task.CompletedTask;
}

/// <summary>把一组对象的析构排入后台串行任务链。</summary>
public static Task DisposeBackground(IReadOnlyCollection<IDisposable> disposables){
    // A null or empty collection queues nothing and just returns the current chain.
    if (disposables is null || disposables.Count == 0) return WaitForPendingDisposals();
    lock (_bg_disposal_lock) {
        if (!_bg_disposal_closed) {
            _bg_disposal = _bg_disposal.ContinueWith(t => {
                foreach (var d in disposables) {
                    try { d?.Dispose(); } catch { }
                }
            }, CancellationToken.None, TaskContinuationOptions.RunContinuationsAsynchronously
              , TaskScheduler.Default);
            return _bg_disposal;
        }
    }
    // 后台任务链已关闭：同步析构。
    foreach (var d in disposables) {
        try { d?.Dispose(); } catch { }
    }
    return Task.CompletedTask;
}

/// <summary>
/// 返回已登记的后台 disposal 任务链的当前快照；
/// 之后登记的新 disposal 不包含在本次快照中，需再次调用才会等到。
/// </summary>
public static System.Threading.Tasks.Task WaitForPendingDisposals() {
    lock (_bg_disposal_lock) { return _bg_disposal; }
}

/// <summary>
/// 同步等待所有已登记的后台 disposal 任务完成，包括等待期间新登记的任务。
/// 注意：阻塞调用线程。
/// </summary>
public static void DrainBackgroundDisposals() {
    while (true) {
        System.Threading.Tasks.Task snapshot;
        lock (_bg_disposal_lock) {
            // The chain is read again on each pass, because new disposals can be appended while
            // this thread waits. The loop ends only when the latest chain has completed.
            if (_bg_disposal.IsCompleted) return;
            snapshot = _bg_disposal;
        }
        // 在锁外阻塞等待。
        snapshot.Wait();
    }
}

/// <summary>
/// 同步等待后台 disposal 任务链完成后将其关闭；
/// 关闭后 DisposeBackground() 不再排入后台，而是同步析构。
/// </summary>
public static void DrainAndCloseBackgroundDisposals() {
    while (true) {
        System.Threading.Tasks.Task snapshot;
        lock (_bg_disposal_lock) {
            // Closing happens under the same lock as the completion check, so nothing can be
            // appended between seeing completion and closing. Later DisposeBackground calls
            // dispose synchronously.
            if (_bg_disposal.IsCompleted) { _bg_disposal_closed = true; return; }
            snapshot = _bg_disposal;
        }
        snapshot.Wait();
    }
}
/// <summary>
/// Repeat calls do nothing. Without a gate, any remaining native pointer is deleted directly. With
/// a gate, the tree is deleted through the gate only when disposing is true; on the finalizer path,
/// only the flags are updated. The frame check runs first, so disposing from inside a frame throws
/// and the object stays usable.
/// </summary>
protected virtual void Dispose(bool disposing) {
    if (is_disposed) return;
    ThrowIfInsideATreeFrame("Dispose(bool)");
    if (bind_ is null) { if (CubetreePtr != IntPtr.Zero) { CubeTree.cube_tree__delete(CubetreePtr); } }
    else if (disposing) { CubeTreeGateNative.DeleteTree(bind_); }
    is_disposed = true;
    CubetreePtr = IntPtr.Zero;
}
~CubeTree() {
    this.Dispose(false);
}
public void Dispose() {
    this.Dispose(true);
    GC.SuppressFinalize(this);
}
#endregion IDispose

#region IDisplayee impl
/// <summary>
/// Native drawing runs with SparkleRate forced to 1.0 inside a color push and pop. When the frame
/// cannot be entered, the tree is not drawn, but the rate and color are still restored.
/// </summary>
public void Display(Bind bind) {
    bind.PushColor();
    var backup_sparkle_rate = bind.SparkleRate;
    bind.SparkleRate = 1.0f;
    if (EnterFrame()) {
        try { DispUtil.Display(CubetreePtr, bind); } finally { ExitFrame(); }
    }
    bind.SparkleRate = backup_sparkle_rate;
    bind.PopColor();
}
#endregion IDisplayee impl

#region IExpandToBox3d
/// <summary>
/// 将参数box3d扩大到包含当前CubeTree的AABB包围盒。
/// </summary>
public void ExpandToBox3d(ref box3d_t dst) {
    if (!EnterFrame()) return;
    try {
    // Starting from ReversedPoleBox makes the native expansion yield just the tree's own bounds,
    // which are then merged into dst. dst is left unchanged when the frame fails.
    var self_box = box3d_t.ReversedPoleBox;
    cube_tree__ExpandToBox3d(CubetreePtr, ref self_box);
    self_box.ExpandToBox3d(ref dst);
    } finally { ExitFrame(); }
}
#endregion IExpandToBox3d

private delegate void TriCallback(ref tri3d_t tri);
/// <summary>
/// Returns an empty list when the tree is disposed or the frame fails.
/// </summary>
public List<tri3d_t> GetTris(double resolution = 0) => TryGetTris(resolution, out var t) ? t : new List<tri3d_t>();
public bool TryGetTris(double resolution, out List<tri3d_t> tris) {
    tris = null; if (!EnterFrame()) return false;
    try {
        var tris_list = new LinkedList<tri3d_t>();
        // Each triangle is copied with new tri3d_t before it is stored, because the callback
        // receives a reference into native data.
        cube_tree__get_tris(CubetreePtr, resolution, (ref tri3d_t tri) => tris_list.AddLast(new tri3d_t(tri)));
        tris = new List<tri3d_t>(tris_list);
        return true;
    } finally { ExitFrame(); }
}

public List<tri3d_t> GetTris(double resolution, bool balanceNeighbourLevels) =>
    TryGetTris(resolution, balanceNeighbourLevels, out var t) ? t : new List<tri3d_t>();

/// <summary>
/// The balanced path reads only the vertex coordinates, at offsets 6 to 14 of each 15-double
/// record. For example, triangle 2 starts reading at p = 36. Frame handling happens inside
/// GetRgbTrisNativeArray.
/// </summary>
public bool TryGetTris(double resolution, bool balanceNeighbourLevels, out List<tri3d_t> tris) {
    if (!balanceNeighbourLevels) {
        return TryGetTris(resolution, out tris);
    }

    tris = null;
    double[] rgbTrisArray = GetRgbTrisNativeArray(resolution, true, out _);
    // Null means the frame failed or native code never invoked the callback.
    if (rgbTrisArray == null) { return false; }

    int triCount = rgbTrisArray.Length / 15;
    tris = new List<tri3d_t>(triCount);
    for (int i = 0; i < triCount; ++i) {
        int p = i * 15 + 6;
        tris.Add(new tri3d_t(
            new vec3d_t(rgbTrisArray[p + 0], rgbTrisArray[p + 1], rgbTrisArray[p + 2]),
            new vec3d_t(rgbTrisArray[p + 3], rgbTrisArray[p + 4], rgbTrisArray[p + 5]),
            new vec3d_t(rgbTrisArray[p + 6], rgbTrisArray[p + 7], rgbTrisArray[p + 8])));
    }
    return true;
}
private unsafe delegate void RgbTriCallback(double* p, long arrayLength);
/// <summary>获取各个三角面片的数据，托管端生成的Array。
/// 注意：每个有效三角的数据占据15个double，其中第7到15个double为三个顶点坐标。<br />
/// resolution为期待的解析度。<br />
/// 返回内存大小为(sizeof(double)*15)*(三角数量)。
/// </summary>
public unsafe double[] GetRgbTrisNativeArray(double resolution = 0) {
    // Returns null when the frame fails. rgbArray also stays null if native code never calls the
    // callback.
    if (!EnterFrame()) return null;
    try {
        double[] rgbArray = null;
        cube_tree__get_rgb_tris(CubetreePtr, resolution,
            (p_array, count) => {
                // count is the number of triangles, so 4 triangles give 60 doubles, copied one by
                // one into the managed array.
                int valueCount = (int)count * 15;
                rgbArray = new double[valueCount];
                for (int i = 0; i < valueCount; i++) {
                    rgbArray[i] = p_array[i];
                }
            });
        return rgbArray;
    } finally { ExitFrame(); }
}

public double[] GetRgbTrisNativeArray(double resolution, bool balanceNeighbourLevels) =>
    GetRgbTrisNativeArray(resolution, balanceNeighbourLevels, out _);

/// <summary>
/// 获取各个三角面片的数据。
/// 注意：每个有效三角的数据占据15个double，其中第7到15个double为三个顶点坐标。<br />
/// resolution为期待的解析度。balanceNeighbourLevels为true时平衡相邻节点层级。
/// </summary>
public unsafe double[] GetRgbTrisNativeArray(
    double resolution, bool balanceNeighbourLevels, out CubeTreeBalanceStats balanceStats) {
    // Stays default on the unbalanced path and when the frame fails.
    balanceStats = default;
    if (!balanceNeighbourLevels) {
        return GetRgbTrisNativeArray(resolution);
    }

    if (!EnterFrame()) return null;
    try {
        double[] rgbArray = null;
        // The balance level delta is fixed at 1 here.
        cube_tree__get_export_rgb_tris(CubetreePtr, resolution, 1,
            (p_array, count) => {
                int valueCount = (int)count * 15;
                rgbArray = new double[valueCount];
                for (int i = 0; i < valueCount; i++) {
                    rgbArray[i] = p_array[i];
                }
            }, out balanceStats);
        return rgbArray;
    } finally { ExitFrame(); }
}

/// <summary>栅格：等于CubeTree构建的精度。
/// </summary>
public double Resolution {
    // Returns 0 when the tree is disposed or the frame fails.
    get
    {
        if (!EnterFrame()) return 0d;
        try { return cube_tree__get_grid_width(CubetreePtr); } finally { ExitFrame(); }
    }
}

public double ReferenceSize_mm {
    get {
        if (!EnterFrame()) return 0d;
        try { return cube_tree__reference_size(CubetreePtr); } finally { ExitFrame(); }
    }
    set {
        // Validation runs before the frame, so a bad value throws even on a disposed tree. A valid
        // value on a disposed tree is silently ignored.
        if (!double.IsFinite(value) || value <= 0d) {
            throw new ArgumentOutOfRangeException(nameof(value), value,
                "CubeTree.ReferenceSize_mm must be finite and greater than zero.");
        }
        if (!EnterFrame()) return;
        try { cube_tree__set_reference_size_mm(CubetreePtr, value); } finally { ExitFrame(); }
    }
}
/// <summary>
/// Returns null when the frame cannot be entered. The license check runs inside the try, so
/// ExitFrame still runs when it throws.
/// </summary>
public UnmanagedSubstraction Substract(
    NativeStl cutterStl, double preferredCubeWidth = 0, bool isBuildContactContours = false
  , bool isAggressiveCut = false) {
    if (!EnterFrame()) return null;
    try {
        if (Cbtr_GetRemainedStep() == 0) {
            throw new UnauthorizedAccessException(NativeLicenseText());
        }
        return new UnmanagedSubstraction(cube_tree__substract_by_stl3d(
            CubetreePtr, cutterStl.StlPtr, preferredCubeWidth, isBuildContactContours, isAggressiveCut));
    } finally { ExitFrame(); }
}
public UnmanagedSubstraction Substract(
    GeomBoolCache geomBoolCache, bool isBuildContactContours = false
  , bool isAggressiveCut = false) {
    // Dispatches on the cache kind. Any kind other than CachedTris or StickConvex throws
    // NotImplementedException.
    switch (geomBoolCache.GeomBoolCacheEnum) {
    case GeomBoolCacheEnum.CachedTris:
        return Substract(geomBoolCache.CachedTris,
            geomBoolCache.PreferredCubeWidth, isBuildContactContours, isAggressiveCut);
    case GeomBoolCacheEnum.StickConvex:
        return Substract(geomBoolCache.InitStickConvex,
            geomBoolCache.ConvexTransformation, geomBoolCache.PreferredCubeWidth, isBuildContactContours, isAggressiveCut);
    default:
        throw new NotImplementedException(Resources.Strings.GetText25());
    }
}
public UnmanagedSubstraction Substract(
    CachedTris cutterBufferedTris, double preferredCubeWidth, bool isBuildContactContours = false
  , bool isAggressiveCut = false) {
    if (!EnterFrame()) return null;
    try {
        if (Cbtr_GetRemainedStep() == 0) {
            throw new UnauthorizedAccessException(NativeLicenseText());
        }
        // A null cutter is passed to native code as a zero pointer.
        return new UnmanagedSubstraction(cube_tree__substract_by_cached_tris(
            CubetreePtr,
            cutterBufferedTris is null ? IntPtr.Zero : cutterBufferedTris.CachedTrisPtr,
            preferredCubeWidth, isBuildContactContours, isAggressiveCut));
    } finally { ExitFrame(); }
}
public UnmanagedSubstraction Substract(
    InitStickConvex initStickConvex, mat4d_t mat, double preferredCubeWidth
  , bool isBuildContactContours = false
  , bool isAggressiveCut = false) {
    if (!EnterFrame()) return null;
    try {
        if (Cbtr_GetRemainedStep() == 0) {
            throw new UnauthorizedAccessException(NativeLicenseText());
        }
        // A disposed InitStickConvex has a zero pointer and is rejected before the native call.
        // The transform is passed by reference from this method's own copy, mat.
        var init_stick_convex_p = initStickConvex.InitStickConvexPtr;
        if (init_stick_convex_p == IntPtr.Zero) {
            throw new ObjectDisposedException(
                $"{nameof(InitStickConvex)}.{nameof(InitStickConvex.InitStickConvexPtr)}"
              , $"传入的{nameof(InitStickConvex)}已被释放。");
        }
        var returnValue = new UnmanagedSubstraction(cube_tree__substract_by_init_stick_convex(
            CubetreePtr, init_stick_convex_p, ref mat, preferredCubeWidth, isBuildContactContours, isAggressiveCut));
        // Keeps the convex object reachable until the native call has used its pointer.
        GC.KeepAlive(initStickConvex);
        return returnValue;
    } finally { ExitFrame(); }
}

/// <summary>
/// Requires both the session feature and a nonzero remaining step, then a non-null, undisposed
/// adderStl, all checked inside the frame.
/// </summary>
public UnmanagedAddition Add(
    NativeStl adderStl, double preferredCubeWidth = 0, bool isBuildContactContours = false
  , bool isAggressiveAdd = false) {
    if (!EnterFrame()) return null;
    try {
        throw_if_no_cubetree_session();
        if (Cbtr_GetRemainedStep() == 0) {
            throw new UnauthorizedAccessException(NativeLicenseText());
        }
        throw_if_null(adderStl);
        var returnValue = new UnmanagedAddition(cube_tree__add_by_stl3d(
            CubetreePtr, adderStl.StlPtr, preferredCubeWidth, isBuildContactContours, isAggressiveAdd));
        GC.KeepAlive(adderStl);
        return returnValue;
    } finally { ExitFrame(); }
}
#pragma warning disable MEN004
/// <summary>
/// Each defect node is added to the returned list and also handed to onDefect as soon as native
/// code reports it. When the frame fails, the method returns null with an empty list.
/// </summary>
public unsafe (UnmanagedAddition, List<DefectNodeInfo> defectNodes) AddWithDefectInfos(
    NativeStl adderStl, double preferredCubeWidth = 0,
    Action<DefectNodeInfo> onDefect = null,
    bool isBuildContactContours = false,
    bool isAggressiveAdd = false) {
    var defect_node_list = new List<DefectNodeInfo>();
    if (!EnterFrame()) return (null, defect_node_list);
    try {
        throw_if_no_cubetree_session();
        if (Cbtr_GetRemainedStep() == 0) {
            throw new UnauthorizedAccessException(NativeLicenseText());
        }
        throw_if_null(adderStl);
        var on_defect = new DefectNodeCallback((box_p, level, triWireInfos, triWireCount) => {
            var defectNode = ToDefectNodeInfo(box_p, level, triWireInfos, triWireCount);
            defect_node_list.Add(defectNode);
            onDefect?.Invoke(defectNode);
        });
        var result = new UnmanagedAddition(cube_tree__add_by_stl3d_with_defect_infos(
            CubetreePtr, adderStl.StlPtr, preferredCubeWidth,
            isBuildContactContours, isAggressiveAdd, on_defect));
        // The delegate is marshalled to a function pointer, and KeepAlive keeps the delegate
        // reachable until the native call has returned.
        GC.KeepAlive(on_defect);
        GC.KeepAlive(adderStl);
        return (result, defect_node_list);
    } finally { ExitFrame(); }
}
#pragma warning restore MEN004

public UnmanagedAddition Add(
    GeomBoolCache geomBoolCache, bool isBuildContactContours = false
  , bool isAggressiveAdd = false) {
    // Only CachedTris is supported for addition. Every other kind throws.
    switch (geomBoolCache.GeomBoolCacheEnum) {
        case GeomBoolCacheEnum.CachedTris:
            return Add(geomBoolCache.CachedTris,
                geomBoolCache.PreferredCubeWidth, isBuildContactContours, isAggressiveAdd);
        default:
            throw new NotImplementedException(Resources.Strings.GetText227());
    }
}
public UnmanagedAddition Add(CachedTris adderBufferedTris, double preferredCubeWidth, bool isBuildContactContours = false,
    bool isAggressiveAdd = false) {
    if (!EnterFrame()) return null;
    try {
        throw_if_no_cubetree_session();
        if (Cbtr_GetRemainedStep() == 0) {
            throw new UnauthorizedAccessException(NativeLicenseText());
        }
        return new UnmanagedAddition(cube_tree__add_by_cached_tris(
            CubetreePtr,
            adderBufferedTris is null ? IntPtr.Zero : adderBufferedTris.CachedTrisPtr,
            preferredCubeWidth, isBuildContactContours, isAggressiveAdd));
    } finally { ExitFrame(); }
}

/// <summary>
/// A null src resets the attachment with a zero pointer.
/// </summary>
public void RebuildAttach(CbtrPickable src) {
    if (!EnterFrame()) return;
    try {
        if (src is null) {
            cube_tree__reset_attachment(CubetreePtr, IntPtr.Zero);
            return;
        }
        cube_tree__reset_attachment(CubetreePtr, src.attachmentPtr);
    } finally { ExitFrame(); }
}
/// <summary>
/// Detaches under the native write gate. It does nothing on a disposed tree and throws when called
/// inside any tree frame.
/// </summary>
public void DetachAttachments() {
    if (is_disposed || bind_ is null) return;
    ThrowIfInsideATreeFrame("DetachAttachments()");
    CubeTreeGateNative.DetachAllUnderWrite(bind_);
}

/// <summary>
/// 从本树节点上卸下引用给定附件的附件槽。
/// 空集或附件均无效时为空操作；不可在 CubeTree 调用栈帧内调用。
/// </summary>
public void DetachUnderWriteGate(IReadOnlyCollection<CbtrPickable> attachments) {
    if (attachments is null || attachments.Count == 0 || is_disposed || bind_ is null) return;
    ThrowIfInsideATreeFrame("DetachUnderWriteGate(attachments)");
    var keys = new IntPtr[attachments.Count];
    int count = 0;
    // Null entries and zero pointers are skipped. For example, {a with pointer p, null, b with
    // zero pointer} sends only [p] with count 1, and a count of 0 makes no native call. The buffer
    // grows only if enumeration yields more items than Count.
    foreach (var a in attachments) {
        IntPtr key = a?.attachmentPtr ?? IntPtr.Zero;
        if (key == IntPtr.Zero) continue;
        if (count == keys.Length) Array.Resize(ref keys, keys.Length * 2);
        keys[count++] = key;
    }
    if (count == 0) return;
    CubeTreeGateNative.DetachUnderWrite(bind_, keys, (nuint)count);
    GC.KeepAlive(attachments);
}

/// <summary>
/// Unlike RebuildAttach, which uses the reset entry point, this calls
/// cube_tree__set_attachment_if_null. A null src passes a zero pointer.
/// </summary>
public void UpdateAttach(CbtrPickable src) {
    if (!EnterFrame()) return;
    try {
        if (src is null) {
            cube_tree__set_attachment_if_null(CubetreePtr, IntPtr.Zero);
            return;
        }
        cube_tree__set_attachment_if_null(CubetreePtr, src.attachmentPtr);
    } finally { ExitFrame(); }
}
/// <summary>
/// The result is discarded, so a disposed tree is skipped silently.
/// </summary>
public void RemoveFlyPiece() => TryRemoveFlyPiece();

public bool TryRemoveFlyPiece() {
    if (!EnterFrame()) return false;
    try {
        cube_tree__remove_fly_piece(CubetreePtr);
    } finally { ExitFrame(); }
    return true;
}

/// <summary>
/// False both when the tree has no such cuts and when the frame could not be entered.
/// </summary>
public bool ContainsInfEdgeCuts() => TryContainsInfEdgeCuts(out bool b) && b;
public bool TryContainsInfEdgeCuts(out bool contains) {
    contains = false; if (!EnterFrame()) return false;
    try {
        contains = cube_tree__contains_inf_edge_cuts(CubetreePtr);
    } finally { ExitFrame(); }
    return true;
}
public List<InfNodeInfo> GetInfEdgeCutsInfo() => TryGetInfEdgeCutsInfo(out var l) ? l : new List<InfNodeInfo>();
public unsafe bool TryGetInfEdgeCutsInfo(out List<InfNodeInfo> nodes) {
    nodes = null; if (!EnterFrame()) return false;
    try {
        var node_list = new List<InfNodeInfo>();
        // Each callback copies the box and every index out of native memory into a new InfNodeInfo
        // before native code moves on.
        cube_tree__get_inf_edge_cuts_info(CubetreePtr, (box_p, infEdgeIndices, infEdgeCount) => {
            var infNode = new InfNodeInfo();
            infNode.Box = new box3d_t(*box_p);
            for (long i = 0; i < infEdgeCount; ++i) {
                int* inf_edge_index = infEdgeIndices + i;
                infNode.InfEdgeIndices.Add(*inf_edge_index);
            }
            node_list.Add(infNode);
        });
        nodes = node_list;
    } finally { ExitFrame(); }
    return true;
}

/// <summary>
/// Converts to a temporary NativeStl that is disposed after the build returns, or after it throws.
/// </summary>
public static (CubeTree CubeTree, List<DefectNodeInfo> DefectNodes) NewWithDefectInfos(
    Stl stl, double preferredGridWidth, CancellationToken token,
    IProgress<IMessage> messageProgress,
    Action<DefectNodeInfo> onDefect = null) {
    using (var native_stl = new NativeStl(stl)) {
        return NewWithDefectInfos(native_stl, preferredGridWidth, token, messageProgress,onDefect);
    }
}
public static unsafe (CubeTree CubeTree, List<DefectNodeInfo> DefectNodes) NewWithDefectInfos(
    NativeStl stl, double preferredGridWidth, CancellationToken token,
    IProgress<IMessage> messageProgress,
    Action<DefectNodeInfo> onDefect = null) {
    // Native progress is forwarded as a system progress message tagged with this method's name.
    var progress_monitor = new NativeProgresses.report_progress_func_t(
        fraction_p => { messageProgress?.SystemProgress(nameof(NewWithDefectInfos), new ProgressFraction(new Common.NativeProgresses.NativeProgressFraction(fraction_p)).Detail); });
    using var stop_token_kit = StopTokenUtil.GenStopTokenKit(token);
    var defectNodes = new List<DefectNodeInfo>();
    var cube_tree_p = cube_tree__new_with_defect_infos(stl.StlPtr, preferredGridWidth, stop_token_kit.StopTokenPtr,
        progress_monitor, (box_p, level, triWireInfos, triWireInfoCount) => {
            var defectNode = ToDefectNodeInfo(
                box_p, level, triWireInfos, triWireInfoCount);
            defectNodes.Add(defectNode);
            onDefect?.Invoke(defectNode);
        });
    // If cancelled, the native tree is deleted, OperationCanceledException is thrown, and the
    // defect nodes collected so far are dropped.
    if (token.IsCancellationRequested) {
        cube_tree__delete(cube_tree_p);
        token.ThrowIfCancellationRequested();
    }
    // The pointer is adopted through the private constructor, which also creates the gate.
    return (new CubeTree(cube_tree_p), defectNodes);
}
/// <summary>
/// Native code works in bytes. These helpers convert between ulong and long for the megabyte
/// properties below.
/// </summary>
static void __cube_tris_cache_clear() => cbtr__clear_cube_tris_cache_buf();
static void __tris_cache_set_cap(long v) => cbtr__set_tris_cache_cap_bytes((ulong)v);
static long __tris_cache_get() => (long)cbtr__get_tris_cache_bytes();
static void __set_rendering_cap(long v) => cbtr__set_rendering_cap((ulong)v);
static long __get_rendering_cap() => (long)cbtr__get_rendering_cap();

/// <summary>
/// The getter returns current usage, not the cap, floored to whole megabytes, so 3.5 MB of use
/// reads as 3. The setter records the cap in tris_cache_cap_mb and sends it to native code in
/// bytes.
/// </summary>
public static long TrisCacheMb { get => __tris_cache_get() / (1024*1024); set { tris_cache_cap_mb = value; __tris_cache_set_cap(value * 1024 * 1024); } }
static long tris_cache_cap_mb;
/// <summary>
/// The setter splits the total 5/8 to triangles and 3/8 to display, using integer division. 800
/// gives 500 and 300, but 100 gives 62 and 37, which sum to 99. The getter adds the recorded
/// triangle cap to the native rendering cap.
/// </summary>
public static long TotalCacheMb { get => tris_cache_cap_mb + DispCacheMb; set { TrisCacheMb = value * 5 / 8; DispCacheMb = value * 3 / 8; } }
/// <summary>
/// Reads the native rendering cap back, so the value reflects whatever native code stored.
/// </summary>
public static long DispCacheMb { get => __get_rendering_cap() / (1024*1024); set => __set_rendering_cap(value * 1024 * 1024); }

/// <summary>
/// Can be called inside an existing frame because frames nest. Diff relies on this.
/// </summary>
public void CleanDispCachee() {
    if (!EnterFrame()) return;
    try { cube_tree__free_disp_cache(CubetreePtr); } finally { ExitFrame(); }
}
static void __gl_cache_clear() => cbtr__clear_drawing_cache_buf();
/// <summary>
/// The clear is wrapped in an unstarted Task and handed to the display engine queue, so the drawing
/// cache is cleared when the engine runs that task, not here.
/// </summary>
static void __receive_gl_cache_clear_task() =>
    DispEngine.EnqueueTask(new Task(__gl_cache_clear));
/// <summary>清空 tris 缓存，并把绘制缓存的清空排入显示引擎任务队列。</summary>
public static void CleanCache() { __cube_tris_cache_clear(); __receive_gl_cache_clear_task(); }

/// <summary>
/// Runs without cancellation and discards the statistics.
/// </summary>
public ConcurrentBag<DiffAttachment> Diff(
    NativeStl idealGeom, double diffRadius, Coloring.RangeColorRule diffRangeColorRule,
    IProgress<IMessage> messageProgress = null) => Diff(
        idealGeom, diffRadius, diffRangeColorRule, messageProgress, out _);
    
public ConcurrentBag<DiffAttachment> Diff(NativeStl idealGeom, double diffRadius, Coloring.RangeColorRule diffRangeColorRule,
    IProgress<IMessage> messageProgress, out DiffStats stats) => Diff(
        idealGeom, diffRadius, diffRangeColorRule, CancellationToken.None, messageProgress, out stats);

/// <summary>
/// 差比较（可中断）。token 取消时不抛 OperationCanceledException。
/// </summary>        
public unsafe ConcurrentBag<SyveVan.DiffAttachment> Diff(
    NativeStl idealGeom, double diffRadius, Coloring.RangeColorRule diffRangeColorRule,
    CancellationToken token, IProgress<IMessage> messageProgress, out DiffStats stats) {
    // Returned empty, with default stats, when the frame fails.
    var diff_attachment_list = new ConcurrentBag<DiffAttachment>();
    stats = default;
    if (!EnterFrame()) return diff_attachment_list;
    try {
        var update_line_progress = new __update_line_progress(messageProgress, 0d);
        // A stop token kit is made only for a token that can be cancelled. Otherwise native code
        // gets a zero stop pointer.
        using var stop_token_kit = token.CanBeCanceled ? StopTokenUtil.GenStopTokenKit(token) : null;
        var status = geom_compare_wires_stoppable(
            CubetreePtr, idealGeom.StlPtr, diffRadius,
            delegate (IntPtr node_sp, double diff, IntPtr plus_arg) {
                var da = new DiffAttachment(diff);
                da.Rgb = diffRangeColorRule.GetRgb(da.Diff);
                diff_attachment_list.Add(da);
                cube_node__set_attachment(node_sp, da.attachmentPtr);
            }, null,
            new NativeProgresses.report_progress_func_t(update_line_progress.Progress),
            stop_token_kit is null ? IntPtr.Zero : stop_token_kit.StopTokenPtr,
            ref stats);
        // With no geometry engine, the attachments collected so far are returned without the
        // priority reset or the cache clear.
        if (status == diffStatusNoGeomEngine) {
            // 无几何引擎时退出：结果不能当作合法的比较结果。
            messageProgress?.SystemWarning(nameof(Diff), Resources.Strings.GetText231());
            return diff_attachment_list;
        }
        if (stats.TargetNotClosed) {
            // 目标网面不封闭时给出警告。
            messageProgress?.SystemWarning(nameof(Diff), Resources.Strings.GetText233());
        }
        // Once the comparison ends, including when it was stopped through the token, attachments
        // are reset by priority and the display cache is freed. CleanDispCachee nests inside this
        // frame.
        cube_tree__reset_attachments_by_attachment_priority(CubetreePtr);
        CleanDispCachee();
    } finally { ExitFrame(); }
    return diff_attachment_list;
}

/// <summary>
/// Signature of the per-node callback that geom_compare_wires_stoppable invokes.
/// </summary>
public delegate void diff_response_func_t(IntPtr node_sp, double diff, IntPtr plus_arg);

// 诊断计数器。字段顺序、大小须与 native 端的 DiffStats 一致，
// 以自然对齐布局直接传入 native（stats_opt）。Status 为 3 表示被中断。
#pragma warning disable 0649   // 字段由 native 写入
public struct DiffStats {
    public long TriCount;
    public long DegenerateTriCount;
    public long DuplicateTriCount;
    public long OpenEdgeCount;
    public long NonManifoldEdgeCount;
    public long LeafCountBefore;
    public long LeafCountReported;
    public long LeafExpandedCount;
    public long NodeCountAdded;
    public long NanCount;
    public long WireCountMeasured;
    public long WireCountUnmeasured;
    public long Status;
    /// <summary>网面不封闭（开边/非流形）。warn 条件。</summary>
    public readonly bool TargetNotClosed =>  
        OpenEdgeCount > 0 || NonManifoldEdgeCount > 0;
    /// <summary>比较被中断（取消），不抛异常。</summary>
    public readonly bool Stopped =>  Status == 3;
#pragma warning restore 0649
}

/// <summary>
/// Returns a status code. Diff treats diffStatusNoGeomEngine as an early exit, and stats_opt is
/// written in place.
/// </summary>
[DllImport(hi_core_dll_name, EntryPoint = nameof(geom_compare_wires_stoppable))]
unsafe static extern int geom_compare_wires_stoppable(
    IntPtr t_this, IntPtr ideal_stl, double diff_extension,
    diff_response_func_t response_func, void* response_plus_arg, NativeProgresses.report_progress_func_t progress_func,
    IntPtr stop_token, ref DiffStats stats_opt
    );

/// <summary>
/// The tree itself serves as both the collidable and the collidee.
/// </summary>
public ICollidable GetCollidable() {
    return this;
}

public ICollidee GetCollidee() {
    return this;
}

/// <summary>
/// Forwards native progress only when the numerator rises above the highest value seen so far,
/// which starts at the constructor's value. Starting at 0, numerators 0.1, 0.1 and 0.3 report the
/// first and third. The highest value is updated even when there is no receiver.
/// </summary>
unsafe class __update_line_progress
{
    public __update_line_progress(IProgress<IMessage> messageProgress, double __percent) {
        this.messageProgress = messageProgress;
        this.percent = __percent;
    }
    public void Progress(NativeProgresses.progress_monitor_t* progress) {
        var fraction = new Common.NativeProgresses.NativeProgressFraction(progress);
        var numerator = fraction.GetNumerator();
        if (percent < numerator) {
            percent = numerator;
            if (messageProgress is null) { return; }
            messageProgress.SystemProgress(nameof(Diff), new ProgressFraction(fraction).Detail);
        }
    }
    double percent;
    readonly IProgress<IMessage> messageProgress;
}

/// <summary>
/// Builds a unit-box tree and does not keep or dispose it, so its release is left to the finalizer.
/// </summary>
internal static void RunSmokeTest() {
    new CubeTree(new Stl(box3d_t.UnitBox)
               , defaultPreferredGridWidth, CancellationToken.None, default);
}
}//end class
}
