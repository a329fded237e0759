using System;
using System.Runtime.InteropServices;
using CubeTreeDemo;
using SyveVan;

namespace Hi.Machining;

/// <summary>
/// Submits a pipeline in-record. Before the record is submitted, the cube tree's native
/// gate handle is written into the first field of the record.
/// The gate of an empty tree is used when no tree is given.
/// <list type="bullet">
/// <item><c>0</c> — queued</item>
/// <item><c>1</c> — cancelled</item>
/// <item><c>2</c> — closed</item>
/// </list>
/// </summary>
public static class MachiningPipelineSubmit
{
    /// <summary>
    /// Status codes returned by Submit.
    /// </summary>
    public const int Queued    = 0;
    public const int Cancelled = 1;
    public const int Closed    = 2;

    /// <summary>Byte offset of the cube tree gate field in the in-record.</summary>
    public const int CubeTreeGateFieldOffset = 0;

    public static int Submit(IntPtr pipeline, IntPtr inRecord, CubeTree tree)
    {
        if (pipeline == IntPtr.Zero)
            throw new ArgumentException("Pipeline not initialized.", nameof(pipeline));
        if (inRecord == IntPtr.Zero)
            throw new ArgumentException("Null in-record.", nameof(inRecord));
        // A submit is refused while a cube tree frame is open.
        CubeTree.ThrowIfInsideATreeFrame(
            $"{nameof(Submit)} may not run inside a cube tree's Enter/Escape frame.");

        // The empty tree's gate is used when no tree is given, so the native side always receives
        // a gate handle.
        SafeCoreHandle borrow = tree?.GetGate() ?? CubeTree.emptyNativeGate;
        bool locked = false;
        try
        {
            // The AddRef holds the handle open through the write and the submit; it is released
            // only if it was taken.
            borrow.DangerousAddRef(ref locked);
            // An invalid gate is written as 0 instead of its raw value.
            long handle = borrow.IsInvalid ? 0 : borrow.DangerousGetHandle();
            // The gate field is an 8-byte value at offset 0 of the record, written before the
            // native submit reads the record.
            Marshal.WriteInt64(inRecord, CubeTreeGateFieldOffset, handle);
            return MachiningPipelineNative.Submit(pipeline, inRecord, borrow);
        }
        finally
        {
            if (locked) borrow.DangerousRelease();
        }
    }
}
