/*
 * Holds a native owner pointer as a SafeHandle, treating zero as invalid and passing the pointer
 * to CubeTreeGateNative.ReleaseOwner when the runtime releases it.
 */
using System.Runtime.InteropServices;

namespace CubeTreeDemo;

internal sealed class SafeCoreHandle : SafeHandle
{
    internal SafeCoreHandle(nint ptr) : base(nint.Zero, true)
    {
        SetHandle(ptr);
    }

    public override bool IsInvalid => handle == nint.Zero;

    protected override bool ReleaseHandle()
    {
        CubeTreeGateNative.ReleaseOwner(handle);
        return true;
    }
}
