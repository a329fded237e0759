/*
 * Runs a collision timing demo on two unit boxes turned into STL meshes, one indexed in a CubeTree
 * and the other in a TriTree. A separate thread then repeatedly detects collisions between them
 * under a steadily growing rotation, timing each check.
 */
using SyveVan;
using Hi.Collision;
using Hi.Common;
using SyraVo;
using System;
using System.Threading;

namespace Hi.Test
{
    public class TestCollision
    {
        internal static void RunCollisionDemo()
        {
            CollisionScene scene = new CollisionScene();
            scene.StlFirst = new Stl(box3d_t.UnitBox);
            scene.StlSecond = new Stl(box3d_t.UnitBox);

            NativeStl a = new NativeStl(scene.StlFirst);
            NativeStl b = new NativeStl(scene.StlSecond);
            scene.CubeTree = new CubeTree(a, 0.25, CancellationToken.None, null);
            scene.TriTree = new TriTree(b);

            // The base transform is a translation by 1.3 along x, and each pass combines it with
            // that pass's rotation about y.
            scene.Transform = new mat4d_t(new vec3d_t(1.3, 0, 0));
            new Thread(new ThreadStart(scene.SweepRotation)).Start();
        }

        [STAThread]
        public static void Main()
        {
            TestCollision.RunCollisionDemo();
        }

        private class CollisionScene
        {
            public Stl StlFirst;
            public Stl StlSecond;
            public mat4d_t Transform;
            public CubeTree CubeTree;
            public TriTree TriTree;

            internal void SweepRotation()
            {
                StlUtil.ToFaceDrawing(StlFirst);
                StlUtil.ToFaceDrawing(StlSecond);

                double ax = 0;

                // The loop never exits, and it advances the rotation angle about the y axis by
                // 0.02 per pass.
                while (true)
                {
                    mat4d_t ay = Transform * new mat4d_t(new AxisAngle4d(new vec3d_t(0, 1, 0), MathUtil.ToRad(ax)));
                    TimeCounter.Bound(Resources.Strings.GetText140());

                    CollisionUtil.Detect(CubeTree, TriTree, ay, 1, 1024);

                    TimeCounter.Bound(Resources.Strings.GetText140());
                    TimeCounter.Show();

                    ax += 0.02;
                }
            }
        }
    }
}
