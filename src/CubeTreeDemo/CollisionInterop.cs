/*
 * Declares the native batch pair-detection entry point and, in the static constructor, checks that
 * the structs passed to it have the byte sizes and field offsets the driver reads. Any mismatch
 * throws InvalidOperationException the first time the class is used, which the runtime surfaces as
 * a TypeInitializationException, so a layout drift fails before any call reaches native code.
 * CheckSize compares the managed size of a type, and CheckOffset measures a field's byte distance
 * from the start of its struct.
 */
#pragma warning disable
namespace CubeTreeDemo;

using System.Runtime.InteropServices;
using global::Hi.Collision;

internal static class CollisionInterop
{
    /// <summary>The native batch pair-detection driver.</summary>
    [DllImport("core.dll", EntryPoint = "collision__detect_pairs")]
    internal static extern int CollisionDetectPairs(long asmbId, long rootId, CollisionCollidable[] collidables, int collidableCount, CollisionPairRecord[] pairs, int pairCount, int cap, [Out] CollisionPairAnswer[] answers, [Out] int[] collidableFlags, out int primary);

    /// Verifies the layout of the structs shared with the native pair-detection driver.
    static CollisionInterop()
    {
        // 16 bytes are an 8-byte ptr at 0, then a 4-byte kind at 8 and a 4-byte point_count at 12,
        // with no padding.
        CheckSize<CollisionCollidable>(16);
        var row = default(CollisionCollidable);
        CheckOffset(ref row, ref row.ptr, global::Resources.Strings.GetText84(), 0);
        CheckOffset(ref row, ref row.kind, global::Resources.Strings.GetText6(), 8);
        CheckOffset(ref row, ref row.point_count, global::Resources.Strings.GetText85(), 12);

        // last_mat_ab fills bytes 0 to 127, and the 8-byte fields run 128, 136, 144, then four
        // 4-byte fields at 152, 156, 160 and 164, giving 168 in total.
        CheckSize<CollisionPairRecord>(168);
        var pair = default(CollisionPairRecord);
        CheckOffset(ref pair, ref pair.last_mat_ab, global::Resources.Strings.GetText86(), 0);
        CheckOffset(ref pair, ref pair.safe_distance, global::Resources.Strings.GetText87(), 128);
        CheckOffset(ref pair, ref pair.anchor_a, global::Resources.Strings.GetText88(), 136);
        CheckOffset(ref pair, ref pair.anchor_b, global::Resources.Strings.GetText89(), 144);
        CheckOffset(ref pair, ref pair.collidable_a, global::Resources.Strings.GetText90(), 152);
        CheckOffset(ref pair, ref pair.collidable_b, global::Resources.Strings.GetText91(), 156);
        CheckOffset(ref pair, ref pair.memo_flag, global::Resources.Strings.GetText92(), 160);
        CheckOffset(ref pair, ref pair.reserved, global::Resources.Strings.GetText71(), 164);

        // mat_ab takes 128 bytes, then flag at 128 and state at 132, each 4 bytes, for 136 in
        // total.
        CheckSize<CollisionPairAnswer>(136);
        var answer = default(CollisionPairAnswer);
        CheckOffset(ref answer, ref answer.mat_ab, global::Resources.Strings.GetText93(), 0);
        CheckOffset(ref answer, ref answer.flag, global::Resources.Strings.GetText94(), 128);
        CheckOffset(ref answer, ref answer.state, global::Resources.Strings.GetText95(), 132);
    }

    internal static void CheckSize<T>(int expected)
    {
        var actual = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
        if (actual != expected)
        {
            throw new System.InvalidOperationException($"{typeof(T).Name}{(global::Resources.Strings.GetText72())}{actual}{(global::Resources.Strings.GetText73())}{expected}{(global::Resources.Strings.GetText96())}");
        }
    }

    internal static void CheckOffset<TStruct, TField>(ref TStruct instance, ref TField field, string name, int expected)
    {
        // Both refs are reinterpreted as byte refs and subtracted, so the field must be a field of
        // the same instance passed in; otherwise the number is meaningless.
        var actual = (int)System.Runtime.CompilerServices.Unsafe.ByteOffset<byte>(
            in System.Runtime.CompilerServices.Unsafe.As<TStruct, byte>(ref instance),
            in System.Runtime.CompilerServices.Unsafe.As<TField, byte>(ref field));
        if (actual != expected)
        {
            throw new System.InvalidOperationException($"{typeof(TStruct).Name}{(global::Resources.Strings.GetText75())}{name}{(global::Resources.Strings.GetText76())}{actual}{(global::Resources.Strings.GetText77())}{expected}{(global::Resources.Strings.GetText75())}");
        }
    }

    /// <summary>One collidable row handed to the native pair-detection driver.</summary>
    internal struct CollisionCollidable
    {
        /// <summary>
        /// DetectPairs fills this with a TriTree pointer for kind 1, the CubeTree pointer or 0 for
        /// kind 2, and the pinned profile buffer for kind 3.
        /// </summary>
        public long ptr;
        public int kind;
        public int point_count;
    }
}
