/*
 * Declares P/Invoke bindings into core.dll for a native gate object. Create hands back a raw
 * pointer-sized value from a parent handle. Most other calls take a SafeCoreHandle, so a caller
 * needs that wrapper before using them.
 */
using System.Runtime.InteropServices;

namespace CubeTreeDemo
{
    internal static class CubeTreeGateNative
    {
        /// <summary>
        /// Returns a raw nint rather than a SafeCoreHandle, so nothing releases the result
        /// automatically until a caller wraps or passes it on.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "cube_tree_gate__new")] internal static extern nint Create(nint parent_node_handle);
        [DllImport("core.dll", EntryPoint = "cube_tree_gate__release_owner")] internal static extern void ReleaseOwner(nint node_ptr);
        [DllImport("core.dll", EntryPoint = "cube_tree_gate__enter_read")] internal static extern nint EnterRead(SafeCoreHandle handle);
        [DllImport("core.dll", EntryPoint = "cube_tree_gate__exit_read")] internal static extern void ExitRead(SafeCoreHandle handle);
        [DllImport("core.dll", EntryPoint = "cube_tree_gate__delete_tree")] internal static extern void DeleteTree(SafeCoreHandle handle);
        /// <summary>
        /// The array is marshalled as a pointer to its first element with no length, so node_count
        /// must not exceed node_array.Length.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "cube_tree_gate__detach_under_write")] internal static extern void DetachUnderWrite(SafeCoreHandle handle, nint[] node_array, nuint node_count);
        [DllImport("core.dll", EntryPoint = "cube_tree_gate__detach_all_under_write")] internal static extern void DetachAllUnderWrite(SafeCoreHandle handle);
        /// <summary>
        /// Takes no handle, so the count it returns cannot refer to any single gate.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "cube_tree_gate__live_count")] internal static extern int LiveCount();
        [DllImport("core.dll", EntryPoint = "cube_tree_gate__owner_count")] internal static extern int OwnerCount(SafeCoreHandle handle);
        [DllImport("core.dll", EntryPoint = "cube_tree_gate__writers_waiting")] internal static extern int WritersWaiting(SafeCoreHandle handle);
    }
}
