/*
 * Builds a cube tree from a unit box, attaches a white pickable, subtracts the same box shifted by
 * 0.6 per axis, then attaches a green pickable and disposes it; Run only calls this sequence.
 */
namespace CubeTreeDemo
{
    class SubtractDemo: SyveVan.CbtrPickable
    {
        internal static void DetachAttachedNodes()
        {
            var box = new SyraVo.Stl(SyraVo.box3d_t.UnitBox);
            var tree = new SyveVan.CubeTree(box, 1e-3, System.Threading.CancellationToken.None, null);
            tree.UpdateAttach(new SyveVan.CbtrPickable() { Rgb = new(1, 1, 1) });
            // Moves the same box in place by 0.6 along each axis, so the cutter overlaps the
            // tree's far corner.
            box.Transform(new SyraVo.mat4d_t(new SyraVo.vec3d_t(0.6, 0.6, 0.6)));
            // The using block disposes the cutter as soon as the subtraction returns, before the
            // green pickable is attached.
            using (var cutter = new SyraVo.NativeStl(box))
            {
                tree.Substract(cutter, 0, true, true);
            }
            var green = new SyveVan.CbtrPickable() { Rgb = new(0, 1, 0) };
            tree.UpdateAttach(green);
            green.Dispose();
        }
        [System.STAThreadAttribute]
        static void Run()
        {
            DetachAttachedNodes();
        }
    }
}
