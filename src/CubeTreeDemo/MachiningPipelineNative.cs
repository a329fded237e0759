/*
 * Binds one core.dll entry point that takes two raw handles plus a SafeCoreHandle for the caller
 * and returns an int.
 */
using System.Runtime.InteropServices;
using Hi.Collision;
using Hi.Execution;
using SyraVo;
using Hi.Machining;

namespace CubeTreeDemo
{
    internal static unsafe class MachiningPipelineNative
    {
        [DllImport("core.dll", EntryPoint = "machining_pipeline__submit")]
        internal static extern int Submit(
            nint collection_handle,
            nint cache_pool_handle,
            SafeCoreHandle caller_handle);
    }
}
