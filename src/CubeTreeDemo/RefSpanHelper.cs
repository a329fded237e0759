/*
 * Reinterprets the memory behind a reference as a span of another element type, with length
 * counted in target-type elements.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CubeTreeDemo
{
    sealed internal class RefSpanHelper
    {
        static internal Span<TTo> AsSpan<TFrom, TTo>(ref TFrom source, int length)
        {
            return MemoryMarshal.CreateSpan(ref Unsafe.As<TFrom, TTo>(ref source), length);
        }
    }}
