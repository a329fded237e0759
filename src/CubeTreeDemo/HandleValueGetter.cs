/*
 * Delegate type for a function that turns a native handle into a double.
 */
namespace CubeTreeDemo
{
    internal delegate double HandleValueGetter(nint handle);
}
