/*
 * Routes collision queries to core.dll by the concrete collidee types: TriTree against TriTree,
 * CubeTree against TriTree, and TriTree or CubeTree against CylindroidCollidee. A generic
 * ICollidable dispatcher and a batch DetectPairs sit on top of these. Before a TriTree's native
 * pointer is read, its sync lock is taken, and it is held through the native call. CubeTree access
 * is bracketed by EnterFrame and ExitFrame. A zero tree pointer or a refused frame yields
 * CollisionFlag.UNDEFINED instead of a native call. GC.KeepAlive keeps cylindroid objects
 * reachable until the native side has finished reading their pinned buffers.
 */
using SyraVo;

namespace Hi.Collision
{
    using Hi.Parallels;
    using System;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Provides the collision detection for <see cref="TriTree"/> and Cbtr's CubeTree.
    /// </summary>
    public static class CollisionUtil
    {

        /// <summary>Triangle-pair detection for <see cref="TriTree"/>.</summary>
        [DllImport("core.dll", EntryPoint = "tri_tree__get_collision_flag_by_tri_tree_vs_tri_tree")]
        private static extern CollisionFlag cbtr__get_collision_flag_by_tri_tree_vs_tri_tree(nint tri_tree_ptr_a, nint tri_tree_ptr_b, ref mat4d_t mat_ab, double safe_distance, nuint cap);

        /// <summary>CubeTree vs TriTree.</summary>
        [DllImport("core.dll", EntryPoint = "get_collision_flag_by_cube_tree_and_tri_tree")]
        private static extern CollisionFlag get_collision_flag_by_cube_tree_and_tri_tree(nint cube_tree_ptr, nint tri_tree_ptr, ref mat4d_t mat_ab, double safe_distance, nuint cap);

        /// <summary>TriTree vs CylindroidCollidee.</summary>
        [DllImport("core.dll", EntryPoint = "tri_tree__get_collision_flag_by_tri_tree_vs_cylindroid")]
        private static extern CollisionFlag cbtr__get_collision_flag_by_tri_tree_vs_cylindroid(nint tree_ptr, nint solid_data_ptr, int point_num, ref mat4d_t mat_ab, double safe_distance);

        /// <summary>CubeTree vs CylindroidCollidee.</summary>
        [DllImport("core.dll", EntryPoint = "get_collision_flag_by_cube_tree_and_cylindroid")]
        private static extern CollisionFlag get_collision_flag_by_cube_tree_and_cylindroid(nint cube_tree_ptr, nint solid_data_ptr, int point_num, ref mat4d_t mat_ab, double safe_distance);

        /// <summary>Detects the collision between triangle(s) of <paramref name="treeA"/> and triangle(s) of <paramref name="treeB"/>.</summary>
        /// <param name="treeA">The self collidee.</param>
        /// <param name="treeB">The target collidee.</param>
        /// <param name="matAB">The affine transformation matrix from A to B.</param>
        /// <param name="safeDistance">The safety margin for collision detection.</param>
        /// <param name="cap">The candidate cap passed to the native detection.</param>
        /// <returns><see cref="CollisionFlag.UNDEFINED"/> if a tree has no native instance; otherwise the native verdict.</returns>
        /// <seealso cref="CollisionFlag"/>
        /// <seealso cref="TriTree"/>
        /// <seealso cref="ICollidable"/>
        public static CollisionFlag Detect(
            this TriTree treeA,
            TriTree treeB,
            mat4d_t matAB,
            double safeDistance,
            int cap = 1024)
        {
            // Locks are taken in ascending instance-id order, so calls on the same two trees with
            // their arguments swapped still acquire the locks in one order.
            var a = treeA;
            var b = treeB;
            if (b.GetInstanceId() < a.GetInstanceId())
            {
                (a, b) = (b, a);
            }
            // When both arguments are the same tree, only one lock is taken; a using over null
            // disposes nothing.
            using (LockUtil.Lock(a.GetSyncLock()))
            using (ReferenceEquals(a, b) ? null : LockUtil.Lock(b.GetSyncLock()))
            {
                // The pointers are checked under the locks, so the check and the native call see
                // the same state.
                if (treeA.TriTreePtr == 0 || treeB.TriTreePtr == 0)
                {
                    return CollisionFlag.UNDEFINED;
                }
                // The original treeA and treeB are passed, not the reordered a and b, so matAB
                // keeps its A-to-B direction; cap is converted to nuint and should be
                // non-negative.
                return cbtr__get_collision_flag_by_tri_tree_vs_tri_tree(treeA.TriTreePtr, treeB.TriTreePtr, ref matAB, safeDistance, (nuint)cap);
            }
        }

        /// <inheritdoc cref="Detect(TriTree, TriTree, mat4d_t, double, int)"/>
        /// <param name="treeA">The self collidee.</param>
        /// <param name="treeB">The target collidee.</param>
        /// <param name="matAB">The affine transformation matrix from A to B.</param>
        public static CollisionFlag Detect(
            this SyveVan.CubeTree treeA,
            TriTree treeB,
            mat4d_t matAB,
            double safeDistance,
            int cap = 1024)
        {
            // Only the TriTree needs a lock; the CubeTree is guarded by its frame instead.
            using (LockUtil.Lock(treeB.GetSyncLock()))
            {
                if (treeB.TriTreePtr == 0)
                {
                    return CollisionFlag.UNDEFINED;
                }
                // The frame is entered only after the pointer check, so the finally block below
                // runs ExitFrame only when EnterFrame succeeded.
                if (!treeA.EnterFrame())
                {
                    return CollisionFlag.UNDEFINED;
                }
                try
                {
                    return get_collision_flag_by_cube_tree_and_tri_tree(treeA.CubetreePtr, treeB.TriTreePtr, ref matAB, safeDistance, (nuint)cap);
                }
                finally
                {
                    // This is in finally so the frame is exited even if the native call throws.
                    treeA.ExitFrame();
                }
            }
        }

        /// <inheritdoc cref="Detect(TriTree, TriTree, mat4d_t, double, int)"/>
        /// <param name="treeA">The self collidee.</param>
        /// <param name="solidB">The target collidee (<see cref="Hi.Collision.CylindroidCollidee.TryCreate(IEnumerable{SyraVo.PairZr}, SyraVo.mat4d_t?)"/>).</param>
        /// <param name="matAB">The affine transformation matrix from A to B.</param>
        public static CollisionFlag Detect(
            this TriTree treeA,
            CylindroidCollidee solidB,
            mat4d_t matAB,
            double safeDistance)
        {
            using (LockUtil.Lock(treeA.GetSyncLock()))
            {
                if (treeA.TriTreePtr == 0)
                {
                    return CollisionFlag.UNDEFINED;
                }
                // GetDataPointer returns the address of the pinned buffer, which holds 16
                // placement values followed by PointCount (Z, R) pairs.
                var flag = cbtr__get_collision_flag_by_tri_tree_vs_cylindroid(treeA.TriTreePtr, solidB.GetDataPointer(), solidB.PointCount, ref matAB, safeDistance);
                // This keeps solidB, and so its pinned buffer, reachable until the native call has
                // returned.
                GC.KeepAlive(solidB);
                return flag;
            }
        }

        /// <inheritdoc cref="Detect(TriTree, TriTree, mat4d_t, double, int)"/>
        /// <param name="treeA">The self collidee.</param>
        /// <param name="solidB">The target collidee.</param>
        /// <param name="matAB">The affine transformation matrix from A to B.</param>
        public static CollisionFlag Detect(
            this SyveVan.CubeTree treeA,
            CylindroidCollidee solidB,
            mat4d_t matAB,
            double safeDistance)
        {
            // No lock is taken here because neither side is a TriTree.
            if (!treeA.EnterFrame())
            {
                return CollisionFlag.UNDEFINED;
            }
            try
            {
                return get_collision_flag_by_cube_tree_and_cylindroid(
                    treeA.CubetreePtr, solidB.GetDataPointer(),
                    solidB.PointCount, ref matAB, safeDistance);
            }
            finally
            {
                treeA.ExitFrame();
                // This runs in finally so the cylindroid stays reachable through the native call
                // on every path.
                GC.KeepAlive(solidB);
            }
        }

        /// <inheritdoc cref="Detect(TriTree, TriTree, mat4d_t, double, int)"/>
        /// <param name="collidableA">The self collidable.</param>
        /// <param name="collidableB">The target collidable.</param>
        public static CollisionFlag Detect(
            this ICollidable collidableA,
            ICollidable collidableB,
            mat4d_t matAB,
            double safeDistance = default,
            int cap = 1024)
        {
            var collidableA_ = collidableA.GetCollidee();
            // The native functions take the CubeTree or TriTree first. When A is the simpler side,
            // the roles are swapped and matAB is inverted.
            if (collidableA_ is TriTree treeA)
            {
                var collidableB_ = collidableB.GetCollidee();
                if (collidableB_ is TriTree treeB)
                {
                    return Detect(treeA, treeB, matAB, safeDistance, cap);
                }
                if (collidableB_ is SyveVan.CubeTree cubeTreeB)
                {
                    // For example, if matAB translates by +10 in x, the CubeTree-first call
                    // receives a translation by -10 in x.
                    return Detect(cubeTreeB, treeA, matAB.GetInverse(), safeDistance, cap);
                }
                if (collidableB_ is CylindroidCollidee solidB)
                {
                    return Detect(treeA, solidB, matAB, safeDistance);
                }
            }
            else if (collidableA_ is SyveVan.CubeTree cubeTreeA)
            {
                var collidableB_ = collidableB.GetCollidee();
                if (collidableB_ is TriTree treeB)
                {
                    return Detect(cubeTreeA, treeB, matAB, safeDistance, cap);
                }
                if (collidableB_ is CylindroidCollidee solidB)
                {
                    return Detect(cubeTreeA, solidB, matAB, safeDistance);
                }
            }
            else if (collidableA_ is CylindroidCollidee solidA)
            {
                var collidableB_ = collidableB.GetCollidee();
                if (collidableB_ is TriTree treeB)
                {
                    return Detect(treeB, solidA, matAB.GetInverse(), safeDistance);
                }
                if (collidableB_ is SyveVan.CubeTree cubeTreeB)
                {
                    return Detect(cubeTreeB, solidA, matAB.GetInverse(), safeDistance);
                }
            }
            // CubeTree against CubeTree, cylindroid against cylindroid, and collidees of any other
            // type or null all fall through here and are reported as outside the safe distance
            // without any native test.
            return CollisionFlag.OUTSIDE_SAFE_DISTANCE;
        }

        /// <summary>Batch pair detection: resolves the collidees the pairs need, locks the
        /// triangle trees in instance-id order, enters the single allowed CubeTree frame and
        /// hands everything to the native driver, which writes one answer per pair and a
        /// primary verdict. Returns <c>-1</c> when more than one distinct CubeTree is involved;
        /// otherwise the driver's result code.</summary>
        public static int DetectPairs(
            long asmbId,
            long rootId,
            IReadOnlyList<ICollidable> collidables,
            CollisionPairRecord[] pairs,
            CollisionPairAnswer[] answers,
            int[] collidableFlags,
            out CollisionFlag primary,
            int cap = 1024)
        {
            // These are the same preconditions the native driver relies on: each pair gets one
            // answer slot and each collidable gets one flag slot.
            ArgumentNullException.ThrowIfNull(collidables, global::Resources.Strings.GetText78());
            ArgumentNullException.ThrowIfNull(pairs, global::Resources.Strings.GetText79());
            ArgumentNullException.ThrowIfNull(answers, global::Resources.Strings.GetText80());
            ArgumentNullException.ThrowIfNull(collidableFlags, global::Resources.Strings.GetText81());
            if (answers.Length < pairs.Length)
            {
                throw new ArgumentException(global::Resources.Strings.GetText82(), global::Resources.Strings.GetText80());
            }
            if (collidableFlags.Length < collidables.Count)
            {
                throw new ArgumentException(global::Resources.Strings.GetText83(), global::Resources.Strings.GetText81());
            }
            // primary is set before any early return, so on -1 or a nonzero driver code it stays
            // OUTSIDE_SAFE_DISTANCE.
            primary = CollisionFlag.OUTSIDE_SAFE_DISTANCE;
            var count = collidables.Count;
            // Resolve each needed collidee once, not per pair.
            var collidees = new ICollidee[count];
            // The resolved flags mean GetCollidee runs at most once per collidable. For example,
            // pairs (0,1) and (0,2) resolve 0, 1 and 2 once each.
            var resolved = new bool[count];
            for (int pair = 0; pair < pairs.Length; pair++)
            {
                var a = pairs[pair].collidable_a;
                var b = pairs[pair].collidable_b;
                // Pairs with a negative index are skipped. B is resolved only when A's collidee is
                // one of the three supported kinds, and unresolved slots stay null.
                if (a >= 0 && b >= 0)
                {
                    if (!resolved[a])
                    {
                        resolved[a] = true;
                        collidees[a] = collidables[a].GetCollidee();
                    }
                    var collideeA = collidees[a];
                    if ((collideeA is TriTree || collideeA is SyveVan.CubeTree || collideeA is CylindroidCollidee) && !resolved[b])
                    {
                        resolved[b] = true;
                        collidees[b] = collidables[b].GetCollidee();
                    }
                }
            }
            // Rows start zeroed, so any unresolved or unsupported collidable is passed as kind 0
            // with a null pointer and no points.
            var flatArgs = new global::CubeTreeDemo.CollisionInterop.CollisionCollidable[count];
            // Deduplicated trees, sorted by instance id so that concurrent callers lock in the same order.
            var treesForOrdering = new List<TriTree>();
            SyveVan.CubeTree cubeTree = null;
            for (int i = 0; i < count; i++)
            {
                var collidee = collidees[i];
                if (collidee is TriTree tree)
                {
                    // The TriTree pointer is not read here; it is filled in only after the locks
                    // are held.
                    flatArgs[i].kind = 1;
                    if (!treesForOrdering.Contains(tree))
                    {
                        // List.Contains checks by reference here, so a tree shared by several
                        // collidables is locked only once.
                        treesForOrdering.Add(tree);
                    }
                    continue;
                }
                if (collidee is SyveVan.CubeTree cube)
                {
                    flatArgs[i].kind = 2;
                    if (cubeTree == null)
                    {
                        // The first CubeTree seen is kept. A second, distinct one makes the method
                        // return -1 before any lock or frame is taken.
                        cubeTree = cube;
                    }
                    else if (!ReferenceEquals(cubeTree, cube))
                    {
                        // Only one distinct CubeTree is supported per batch.
                        return -1;
                    }
                    continue;
                }
                if (collidee is CylindroidCollidee solid)
                {
                    flatArgs[i].kind = 3;
                    // The cylindroid buffer is pinned and needs no lock, so its pointer and point
                    // count are copied now.
                    flatArgs[i].ptr = solid.GetDataPointer();
                    flatArgs[i].point_count = solid.PointCount;
                    continue;
                }
            }
            // Sorting by instance id matches the order used by the pairwise TriTree Detect.
            treesForOrdering.Sort(static (x, y) => x.GetInstanceId().CompareTo(y.GetInstanceId()));
            // heldCount counts the monitors actually acquired, so if Monitor.Enter throws partway,
            // finally releases exactly those.
            var heldCount = 0;
            var synced = false;
            try
            {
                for (; heldCount < treesForOrdering.Count; heldCount++)
                {
                    Monitor.Enter(treesForOrdering[heldCount].GetSyncLock());
                }
                // synced is false when there is no CubeTree or the frame is refused. The driver is
                // still called, with kind-2 rows pointing at 0.
                synced = cubeTree != null && cubeTree.EnterFrame();
                for (int i = 0; i < count; i++)
                {
                    if (flatArgs[i].kind == 1)
                    {
                        // TriTree pointers are read only now, while every tree lock is held.
                        flatArgs[i].ptr = ((TriTree)collidees[i]).TriTreePtr;
                    }
                    else if (flatArgs[i].kind == 2)
                    {
                        flatArgs[i].ptr = synced ? cubeTree.CubetreePtr : 0L;
                    }
                }
                var result = global::CubeTreeDemo.CollisionInterop.CollisionDetectPairs(asmbId, rootId, flatArgs, count, pairs, pairs.Length, cap, answers, collidableFlags, out var primaryCode);
                // A nonzero driver code is returned unchanged and primary is left at its default.
                if (result != 0)
                {
                    return result;
                }
                primary = (CollisionFlag)primaryCode;
                return 0;
            }
            finally
            {
                // The frame is exited first, then the monitors are released in reverse acquisition
                // order.
                if (synced)
                {
                    cubeTree.ExitFrame();
                }
                for (int i = heldCount - 1; i >= 0; i--)
                {
                    Monitor.Exit(treesForOrdering[i].GetSyncLock());
                }
                // Both arrays are kept alive so the trees and the pinned cylindroid buffers behind
                // the pointers in flatArgs outlive the native call.
                GC.KeepAlive(collidables);
                GC.KeepAlive(collidees);
            }
        }
    }
}
