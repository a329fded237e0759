/*
 * Binds core.dll functions around a native sweptable object. Create builds one from a raw triangle
 * array and its count and returns a pointer-sized handle, which every other call takes as op.
 */
using SyraVo;
using System.Runtime.InteropServices;

namespace CubeTreeDemo
{
    /// <summary>
    /// Receives the object handle and an unmanaged pointer to vertex data, so implementations must
    /// run in an unsafe context.
    /// </summary>
    internal unsafe delegate void VertexCallback(nint op, vec3f_t* v012);
    internal static class SweptableNative
    {
        [DllImport("core.dll", EntryPoint = "sweptable__new")]
        internal static extern unsafe nint Create(tri3d_t* t_mesh, int t_count);
        /// <summary>
        /// The matrices are passed by ref, so native code reads the caller's variables directly.
        /// Sweep takes two matrices, while SweepStationary takes only one.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "sweptable__sweep")]
        internal static extern nint Sweep(nint op, ref mat4d_t s2o_pre, ref mat4d_t s2o, double fractionTolerance);
        [DllImport("core.dll", EntryPoint = "sweptable__sweep_stationary")]
        internal static extern nint SweepStationary(nint op, ref mat4d_t s2o, double fractionTolerance);
        [DllImport("core.dll", EntryPoint = "sweptable__delete")]
        internal static extern void Delete(nint op);
        [DllImport("core.dll", EntryPoint = "sweptable__replica_count")]
        internal static extern int ReplicaCount(nint op);
    }
}
