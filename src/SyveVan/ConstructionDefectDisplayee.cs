/*
 * Shows defects as yellow triangle-edge wires plus magenta box outlines and a cube flag at each
 * box center, each tagged with a picking id so that clicks reach the pick objects. The constructor
 * keeps only the leading defect nodes and builds their boxes and picks once. Display then builds
 * GPU drawings lazily under a lock and rebuilds them when the share group generation changes.
 * Dispose takes the same lock, releases drawings and picks, and clears the arrays, after which
 * Display returns at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using static SyveVan.CubeTree;

using Hi.Common.Messages;
using Hi.Disp;
using Hi.Disp.Flag;
using Hi.Disp.Treat;
using SyraVo;
using Hi.Native;

using Resources;

namespace SyveVan;

public class ConstructionDefectDisplayee : IDisplayee, IExpandToBox3d, IDisposable {
	public const int DefaultDefectNodesToShow = 200;
	private readonly object syncRoot = new();
	private readonly List<DefectNodeInfo> defectNodeInfos;
	private List<box3d_t>? defectBoxes;
	private List<BoxDefectPick>? boxPicks;
	private List<WireDefectPick>? wirePicks;
	private Drawing? boxesDrawing;
	private ulong shareGroupGeneration;
	private Drawing[]? wireDrawings;
	private int[]? wirePickingIds;
	private int[]? boxPickingIds;
	/// <summary>
	/// The constructor reads this value before any setter can run, so it always keeps the first 200
	/// nodes; setting it later does not change what was already built.
	/// </summary>
	private int defectNodesToShow = DefaultDefectNodesToShow;
	private readonly IProgress<IMessage>? messageProgress;
	private bool disposed;

	public List<DefectNodeInfo> DefectNodeInfos => defectNodeInfos;

	/// <summary>
	/// The constructor swaps a null list for an empty one, so this is false only when there are no
	/// nodes.
	/// </summary>
	public bool HasDefects => DefectNodeInfos?.Count > 0;

	public int DefectNodesToShow {
		get => defectNodesToShow;
		set => defectNodesToShow = value;
	}

	public event Action<box3d_t>? DefectBoxSelected;

	public ConstructionDefectDisplayee(List<DefectNodeInfo> defectNodeInfos, IProgress<IMessage>? messageProgress = null) {
		this.messageProgress = messageProgress;
		// With a null or empty list, defectBoxes and the pick lists stay null, so Display draws
		// nothing and ExpandToBox3d leaves its box unchanged.
		this.defectNodeInfos = defectNodeInfos ?? new();
		if (!HasDefects) { return; }

		// With 350 nodes, this keeps the first 200 for boxes and box picks. Wire picks get one
		// entry per TriWireInfo of each kept node, so their count need not match the box count.
		var defectNodes = DefectNodeInfos.Take(DefectNodesToShow).ToList();
		defectBoxes = defectNodes.Select(x => x.Box).ToList();
		boxPicks = defectNodes.Select(CreateBoxPick).ToList();
		wirePicks = defectNodes.SelectMany(CreateWirePicks).ToList();
	}

	public void Display(Bind bind) {
		if (!HasDefects) { return; }

		lock (syncRoot) {
			if (disposed || defectBoxes == null) { return; }

			// The generation is read once, so the comparison and the stored value use the same
			// number.
			ulong localShareGroupGeneration = DispEngine.ShareGroupGeneration;
			// A drawing belongs to one GPU share group, so a changed ShareGroupGeneration forces
			// the box and wire drawings to be rebuilt even when they already exist.
			if (boxesDrawing == null || shareGroupGeneration != localShareGroupGeneration) {
				boxesDrawing?.Dispose();
				boxesDrawing = defectBoxes.ToLineDraw(true);
				// Disposing and nulling the wire drawings here makes the next block rebuild them
				// in the new share group together with the boxes.
				foreach (var curDraw in wireDrawings ?? []) { curDraw.Dispose(); }
				wireDrawings = null;
				shareGroupGeneration = localShareGroupGeneration;
			}

			// Wire drawings and both picking-id arrays are built together; wirePicks and
			// boxPicks are non-null here because defectBoxes is non-null only when the constructor
			// filled all three.
			if (wireDrawings == null) {
				// Each wire pick gets its own single-triangle drawing, so a separate PickID can be
				// set before each draw call.
				wireDrawings = wirePicks!.Select(x => Tri3dDispUtil.ToLineDrawing(new[] { x.Triangle })).ToArray();
				wirePickingIds = wirePicks!.Select(x => x.PickingID).ToArray();
				boxPickingIds = boxPicks!.Select(x => x.PickingID).ToArray();
			}

			// The drawing below also runs under the lock, so Dispose cannot release the drawings
			// while they are shown.
			using (new RgbSwap(bind, new(1, 1, 0))) {
				const double DefTriLineWidth = 2;
				using (new LineWidthSwap(DefTriLineWidth)) {
					// wireDrawings and its picking ids come from the same wirePicks in the same order,
					// so index i matches one triangle edge with its pick.
					for (int i = 0; i < wireDrawings.Length; ++i) {
						bind.PickID = wirePickingIds![i];
						wireDrawings[i].Display(bind);
					}
					// Resetting to 0 keeps later drawing through the same bind from carrying the
					// last wire's pick id.
					bind.PickID = 0;
				}
			}
			using (new RgbSwap(bind, new vec3d_t(1, 0, 1))) {
				const double SelDefBoxLineWidth = 1;
				using (new LineWidthSwap(SelDefBoxLineWidth)) {
					boxesDrawing.Display(bind);
				}

				const double CubicalFlagSize = 16;
				// defectBoxes and its picking ids both follow the order of the shown defect nodes,
				// so index i pairs a box with its BoxDefectPick.
				for (int i = 0; i < defectBoxes.Count; ++i) {
					bind.PickID = boxPickingIds![i];
					// A translation to the box center is pushed before the flag is drawn and
					// popped after it, so the model matrix is back to its old state for the next
					// box.
					bind.ModelMatStack.PushMul(new mat4d_t(defectBoxes[i].Center));
					CubicalFlagDrawing.StaticDisplay(bind, CubicalFlagSize);
					bind.ModelMatStack.Pop();
				}
				bind.PickID = 0;
			}
		}
	}

	/// <summary>
	/// Each stored box grows dst in turn. After Dispose, defectBoxes is null, so nothing is added.
	/// </summary>
	public void ExpandToBox3d(ref box3d_t dst) {
		if (defectBoxes != null) {
			foreach (var curBox in defectBoxes) {
				curBox.ExpandToBox3d(ref dst);
			}
		}
	}

	/// <summary>
	/// A non-finite box returns the current view unchanged. Otherwise the box's FrontView is
	/// combined with the view's non-translation part, scaled by the reciprocal of its MatScale, and
	/// then by a uniform factor of 1/√2 ≈ 0.707.
	/// </summary>
	public static mat4d_t GetFittingView(box3d_t defectBox, mat4d_t sketchView) {
		if (!defectBox.IsFinite) { return sketchView; }
		var noTransMat = sketchView.NoTransMat.GetScaleMat(1.0 / sketchView.MatScale);
		return defectBox.FrontView * noTransMat * new mat4d_t(1.0 / Math.Sqrt(2.0));
	}

	/// <summary>
	/// With disposing false, only the flag is set. The flag makes a second call do nothing.
	/// </summary>
	protected virtual void Dispose(bool disposing) {
		lock (syncRoot) {
			if (!disposed) {
				if (disposing) {
					boxesDrawing?.Dispose();
					boxesDrawing = null;

					if (wireDrawings != null) {
						foreach (var curDraw in wireDrawings) {
							curDraw.Dispose();
						}
						wireDrawings = null;
					}
					if (wirePicks != null) {
						foreach (var pick in wirePicks) {
							pick.Dispose();
						}
						wirePicks = null;
					}
					if (boxPicks != null) {
						foreach (var pick in boxPicks) {
							pick.Dispose();
						}
						boxPicks = null;
					}
					wirePickingIds = null;
					boxPickingIds = null;
					defectBoxes = null;
				}
				disposed = true;
			}
		}
	}

	public void Dispose() { Dispose(true); }

	private BoxDefectPick CreateBoxPick(DefectNodeInfo node) => new(node, this);

	/// <summary>
	/// Every WireDefectPick carries its node's box, so a click on a single edge can still report
	/// the defect box.
	/// </summary>
	private IEnumerable<WireDefectPick> CreateWirePicks(DefectNodeInfo node) => node.TriWireInfos.Select(x => new WireDefectPick(x.Tri, x.EdgeIndex, node.Box, this));

	private class BoxDefectPick : Pickable {
		private readonly DefectNodeInfo node;
		private readonly ConstructionDefectDisplayee owner;

		public DefectNodeInfo Node => node;
		public box3d_t Box => Node.Box;
		private ConstructionDefectDisplayee Owner => owner;

		public BoxDefectPick(DefectNodeInfo node, ConstructionDefectDisplayee owner) {
			this.node = node;
			this.owner = owner;
		}

		public override void OnMouseDown(mouse_button_event_t e, DispEngine dispEngine) {
			base.OnMouseDown(e, dispEngine);
			// The event fires on every mouse down on a box, before and independent of the key
			// check.
			Owner.DefectBoxSelected?.Invoke(Box);
			// Only while that key is held are the box and each of the node's triangle edges
			// reported, and the view is refit to the box.
			if (dispEngine.IsKeyPressed(Strings.GetText141())) {
				const string DefectInfoOutputResPath = "ConstructionDefectDisplayee:info:defect_box";
				Owner.messageProgress?.SystemMessageFmt(DefectInfoOutputResPath, $"DefectBox:\n{Box}");

				const string DefectEdgeArcInfoOutputResPath = "ConstructionDefectDisplayee:info:defect_edge_arc";
				foreach (var curTriWireInfo in Node.TriWireInfos) {
					Owner.messageProgress?.SystemMessageFmt(DefectEdgeArcInfoOutputResPath, $"tri:{curTriWireInfo.Tri},\nEdgeIndex:{curTriWireInfo.EdgeIndex}");
				}

				dispEngine.SketchView = GetFittingView(Box, dispEngine.SketchView);
			}
		}
	}

	private class WireDefectPick : Pickable {
		private readonly tri3d_t triangle;
		private readonly int edgeIndex;
		private readonly box3d_t box;
		/// <summary>
		/// This stays null when the three-argument constructor is used; OnMouseDown then returns
		/// after the base call without sending a message.
		/// </summary>
		private readonly ConstructionDefectDisplayee? owner;

		public tri3d_t Triangle => triangle;
		public int GetEdgeIndex() => edgeIndex;
		public box3d_t GetBox() => box;
		private ConstructionDefectDisplayee? Owner => owner;

		public WireDefectPick(tri3d_t triangle, int edgeIndex, box3d_t box) {
			this.triangle = triangle;
			this.edgeIndex = edgeIndex;
			this.box = box;
		}
		public WireDefectPick(tri3d_t triangle, int edgeIndex, box3d_t box, ConstructionDefectDisplayee owner) : this(triangle, edgeIndex, box) {
			this.owner = owner;
		}

		public override void OnMouseDown(mouse_button_event_t e, DispEngine dispEngine) {
			base.OnMouseDown(e, dispEngine);
			const string DefectInfoOutputResPath = "ConstructionDefectDisplayee:info:defect_tri";
			if (Owner?.messageProgress is not { } progress) { return; }
			progress.SystemMessageFmt(DefectInfoOutputResPath, $"Tri:{Triangle},\nEdgeIndex:{GetEdgeIndex()},\nDefectBox:{GetBox()}");
		}
	}
}
