namespace Hi.Collision;

using SyraVo;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;

/// <summary>Revolved-solid collidee (kind = 3). Holds a pinned flat buffer:
/// <c>[16]</c> placement elements followed by the <c>(Z_i, R_i)</c> profile pairs.</summary>
public sealed class CylindroidCollidee : ICollidee, ICollidable, IExpandToBox3d
{
    /// <summary>The placement matrix's element count.</summary>
    private const int k_argsCount = 16;

    /// <summary>
    /// Pinned at allocation, so the address from GetDataPointer stays valid for the native side
    /// during the object's lifetime without a fixed block.
    /// </summary>
    private readonly double[] m_flatBuffer;

    private readonly int m_pointCount;

    /// <summary>Native collision test between a triangle tree and a revolved solid.</summary>
    [DllImport("core.dll", EntryPoint = "tri_tree__get_collision_flag_by_tri_tree_vs_cylindroid")]
    private static extern CollisionFlag cbtr__get_collision_flag_by_tri_tree_vs_cylindroid(nint tree_ptr, nint solid_data_ptr, int point_num, ref mat4d_t mat_ab, double safe_distance);

    /// <summary>The address of the pinned flat buffer handed to the native side.</summary>
    internal nint GetDataPointer() => Marshal.UnsafeAddrOfPinnedArrayElement(m_flatBuffer, 0);

    /// <inheritdoc cref="ICollidable.GetCollidee"/>
    public ICollidee GetCollidee() => this;

    /// <summary>
    /// The profile is expected to be already validated and normalised by TryCreate; nothing is
    /// checked here.
    /// </summary>
    private CylindroidCollidee(List<PairZr> profile, mat4d_t placement)
    {
        this.m_pointCount = profile.Count;
        // Uninitialised is acceptable because both loops below write every element. Example: 3
        // profile points give 16 + 6 = 22 doubles.
        this.m_flatBuffer = GC.AllocateUninitializedArray<double>(k_argsCount + 2 * PointCount, pinned: true);
        var span = global::CubeTreeDemo.RefSpanHelper.AsSpan<mat4d_t.Elements, double>(ref placement.m, k_argsCount);
        for (int i = 0; i < k_argsCount; i++)
        {
            m_flatBuffer[i] = span[i];
        }
        for (int i = 0; i < PointCount; i++)
        {
            m_flatBuffer[k_argsCount + 2 * i] = profile[i].Z;
            m_flatBuffer[k_argsCount + 2 * i + 1] = profile[i].R;
        }
    }

    /// <summary>Creates a revolved solid from the given profile and placement.
    /// <c>null</c> when the native implementation is not present, or when the given
    /// profile or placement is degenerate.</summary>
    public static CylindroidCollidee TryCreate(
        IEnumerable<PairZr> profile,
        mat4d_t? placement = null)
    {
        if (profile == null || IsKnownToCore == false)
        {
            return null;
        }
        var args = placement ?? mat4d_t.Idt;
        // A placement that cannot be inverted is rejected, because the dispatcher inverts matrices
        // when it swaps the operands.
        if (!args.IsFinite || !args.GetInverse().IsFinite)
        {
            return null;
        }
        // Null points are dropped before normalising. Fewer than two points leaves no segment.
        var list = Cylindroid.NormalizeProfile(profile.Where(static p => p != null));
        if (list.Count < 2)
        {
            return null;
        }
        // Every segment's slope finite; some segment with a positive radius.
        var hasPositive = false;
        for (int i = 0; i < list.Count; i++)
        {
            var z = list[i].Z;
            var r = list[i].R;
            if (!double.IsFinite(z) || !double.IsFinite(r) || r < 0d)
            {
                return null;
            }
            // Segments of equal Z and segments whose two radii are both zero are ignored here. A
            // remaining segment both has to have a finite slope and counts as a positive-radius
            // segment.
            if (i > 0 && z != list[i - 1].Z && (r > 0d || list[i - 1].R > 0d))
            {
                if (!double.IsFinite((r - list[i - 1].R) / (z - list[i - 1].Z)))
                {
                    return null;
                }
                hasPositive = true;
            }
        }
        if (!hasPositive)
        {
            return null;
        }
        // A radial step must be covered by some sloped segment reaching its outer radius.
        for (int i = 0; i + 1 < list.Count; i++)
        {
            // A radial step is two consecutive points at the same Z with different radii. Some
            // non-degenerate segment spanning that Z has to reach at least the larger radius.
            if (list[i].Z == list[i + 1].Z && list[i].R != list[i + 1].R)
            {
                var z = list[i].Z;
                var inner = Math.Max(list[i].R, list[i + 1].R);
                var covered = false;
                for (int j = 0; j + 1 < list.Count && !covered; j++)
                {
                    var (zLower, rLower) = (list[j].Z, list[j].R);
                    var (zUpper, rUpper) = (list[j + 1].Z, list[j + 1].R);
                    if (zLower == zUpper || (rLower == 0d && rUpper == 0d))
                    {
                        continue;
                    }
                    // Orders each segment by Z so that both the interpolation and the range test
                    // below run from low to high.
                    if (zLower > zUpper)
                    {
                        (zLower, zUpper) = (zUpper, zLower);
                        (rLower, rUpper) = (rUpper, rLower);
                    }
                    // Evaluates exactly at the upper end to avoid rounding. Example: for the
                    // segment (0,2)-(10,4) at z=5, rEval = 2 + 0.2*5 = 3.
                    var rEval = z == zUpper ? rUpper : rLower + (rUpper - rLower) / (zUpper - zLower) * (z - zLower);
                    covered = z >= zLower && z <= zUpper && rEval >= inner;
                }
                if (!covered)
                {
                    return null;
                }
            }
        }
        return new CylindroidCollidee(list, args);
    }

    /// <summary>Whether the linked native library provides the entry point this class
    /// relies on; evaluated once and cached.</summary>
    public static bool IsKnownToCore => k_isKnownToCore.Value;
    /// <summary>
    /// The probe passes null pointers with zero points; only whether the entry point resolves
    /// matters. Any other exception propagates from Value.
    /// </summary>
    private static readonly Lazy<bool> k_isKnownToCore = new Lazy<bool>(delegate
    {
        try
        {
            var identity = mat4d_t.Idt;
            cbtr__get_collision_flag_by_tri_tree_vs_cylindroid(IntPtr.Zero, IntPtr.Zero, 0, ref identity, 0.0);
            return true;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    });

    /// <summary>The profile this solid was built from, in the normalised form.</summary>
    public List<PairZr> GetProfile()
    {
        var list = new List<PairZr>(PointCount);
        for (int i = 0; i < PointCount; i++)
        {
            // Rebuilt from the buffer, so each call returns a new list that does not alias
            // internal state.
            list.Add(new PairZr(m_flatBuffer[k_argsCount + 2 * i], m_flatBuffer[k_argsCount + 2 * i + 1]));
        }
        return list;
    }

    /// <summary>The profile point count the native side reads via <see cref="GetDataPointer"/>.</summary>
    public int PointCount => m_pointCount;

    /// <summary>The placement that was given to the constructor.</summary>
    public mat4d_t Placement
    {
        get
        {
            var result = new mat4d_t();
            var to = global::CubeTreeDemo.RefSpanHelper.AsSpan<mat4d_t.Elements, double>(ref result.m, k_argsCount);
            for (int i = 0; i < k_argsCount; i++)
            {
                to[i] = m_flatBuffer[i];
            }
            return result;
        }
    }

    /// <inheritdoc/>
    public void ExpandToBox3d(ref box3d_t dst)
    {
        // Bounds the solid by a local box of ±max radius in X and Y and [zMin, zMax] in Z, then
        // transforms its 8 corners by the placement.
        var radius = 0d;
        var zMin = double.PositiveInfinity;
        var zMax = double.NegativeInfinity;
        for (int i = 0; i < PointCount; i++)
        {
            var z = m_flatBuffer[k_argsCount + 2 * i];
            var r = m_flatBuffer[k_argsCount + 2 * i + 1];
            radius = Math.Max(radius, r);
            zMin = Math.Min(zMin, z);
            zMax = Math.Max(zMax, z);
        }
        var placement = Placement;
        for (int ix = 0; ix < 8; ix++)
        {
            // Bit 0 of ix selects the X sign, bit 1 the Y sign, and bit 2 zMax or zMin.
            var local = new vec3d_t((ix & 1) != 0 ? radius : -radius, (ix & 2) != 0 ? radius : -radius, (ix & 4) != 0 ? zMax : zMin);
            dst = dst.Expanded(local * placement);
        }
    }
}
