using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using CubeTreeDemo;
using SyveVan;
using SyraVo;

namespace Hi.Machining;

/// <summary>
/// Wraps the native <c>machining_geom_step__run</c>. It runs one machining step
/// against a cube tree and reads the products of that step.
/// </summary>
public static class GeomStepUtil
{
    /// <summary>
    /// Per thread, so a forced status on one thread never changes runs on other threads.
    /// </summary>
    [ThreadStatic]
    private static int? _forcedStatus;

    private sealed class StatusScope : IDisposable
    {
        private readonly int? _prior;

        public StatusScope(int status)
        {
            // The prior value is kept so nested scopes restore the outer forced status rather than
            // clearing it.
            _prior = _forcedStatus;
            _forcedStatus = status;
        }

        public void Dispose() => _forcedStatus = _prior;
    }

    /// <summary>
    /// Forces the status of <see cref="Run"/> to <paramref name="status"/> on the calling
    /// thread until the returned scope is disposed. While the scope is active, the native step
    /// is skipped and the answer is left at its default.
    /// </summary>
    public static IDisposable ForceStatus(int status) => new StatusScope(status);

    /// <summary>
    /// Runs one step against <paramref name="tree"/> and returns the products bundle.
    /// It returns <c>null</c> when the tree frame cannot be entered or when the step
    /// built no products.
    /// </summary>
    public static GeomStepProducts Run(
        CubeTree tree,
        CbtrPickable attachment,
        GeomBoolCache operand,
        ref GeomStepRequest request,
        double[] zKeys,
        double[] zDzs,
        double[] zrZ,
        out GeomStepAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(tree);
        // A null array counts as length 0, so both arrays null is accepted.
        int nzKey = zKeys != null ? zKeys.Length : 0;
        if (nzKey != (zDzs != null ? zDzs.Length : 0))
            throw new ArgumentException(
                $"{nameof(zKeys)} and {nameof(zDzs)} differ in length.", nameof(zDzs));
        // No step runs when the tree frame cannot be entered.
        if (!tree.EnterFrame())
        {
            answer = default;
            return null;
        }

        try
        {
            // The tree pointer is written only after the frame is entered, and it is used only
            // inside that frame.
            request.cube_tree = tree.CubetreePtr;
            request.attachment = attachment is not null ? attachment.attachmentPtr : IntPtr.Zero;

            if (operand == null)
            {
                request.mode = 0;
                request.operand = 0;
                request.convex_mat = mat4d_t.Idt;
            }
            else
            {
                switch (operand.GeomBoolCacheEnum)
                {
                    case GeomBoolCacheEnum.CachedTris:
                        request.mode = 1;
                        // A cached-tris operand without a native object passes a zero operand
                        // pointer rather than throwing.
                        request.operand = operand.CachedTris?.CachedTrisPtr ?? IntPtr.Zero;
                        request.convex_mat = mat4d_t.Idt;
                        break;
                    case GeomBoolCacheEnum.StickConvex:
                        // A disposed stick-convex no longer has a native pointer.
                        IntPtr convexPtr = operand.InitStickConvex!.InitStickConvexPtr;
                        if (convexPtr == IntPtr.Zero)
                            throw new ObjectDisposedException(
                                nameof(operand), $"A disposed {nameof(GeomBoolCache)}.");
                        request.mode = 2;
                        request.operand = convexPtr;
                        request.convex_mat = operand.ConvexTransformation;
                        break;
                    default:
                        throw new NotImplementedException("Unsupported operand kind.");
                }
            }
            // The resolution must be the operand's.
            if (operand != null && operand.PreferredCubeWidth != request.resolution)
                throw new ArgumentException(
                    "The request's resolution is not the operand's PreferredCubeWidth.", nameof(operand));

            int status;
            // With a forced status the native step never runs, so the answer stays default and
            // products is zero.
            if (_forcedStatus is { } forced)
            {
                status = forced;
                answer = default;
            }
            else
            {
                status = NativeMethods.GeomStepRun(
                    in request, zKeys, zDzs, nzKey, zrZ, zrZ != null ? zrZ.Length : 0, out answer);
            }
            // Keeps the operand and attachment alive until the native call has finished with their
            // pointers.
            GC.KeepAlive(operand);
            GC.KeepAlive(attachment);

            // Status 1 reports a licence refusal; every other nonzero status is a general failure.
            if (status == 1)
                throw new UnauthorizedAccessException(CubeTree.NativeLicenseText());
            if (status != 0)
                throw new InvalidOperationException($"machining_geom_step__run returned {status}.");

            // The caller owns the returned bundle; with no products it returns null, and the
            // engagement handle is not wrapped.
            return answer.products != 0
                ? new GeomStepProducts((IntPtr)answer.products, (IntPtr)answer.engagement)
                : null;
        }
        finally
        {
            // The frame is exited on every path, including throws, once it has been entered.
            tree.ExitFrame();
        }
    }

    /// <summary>Builds the step's <see cref="Substraction"/> from the products bundle and
    /// tags it with <paramref name="stepIndex"/>. It returns <c>null</c> when the step
    /// produced none. A touched step is read whole from the substraction block. An
    /// untouched step is built from the contour block.</summary>
    public static Substraction BuildSubstraction(
        GeomStepProducts products, in GeomStepAnswer answer, int stepIndex)
    {
        // A step with no substraction returns null even when the bundle exists.
        if (answer.has_substraction == 0)
            return null;
        if (products == null)
            throw new InvalidOperationException(
                "The products bundle is gone while the step produced contact contours.");
        Substraction sub;
        if (answer.is_touched != 0)
        {
            // Rent can return a larger array, so the stream and the copy are limited to
            // substraction_bytes.
            byte[] buf = ArrayPool<byte>.Shared.Rent(answer.substraction_bytes);
            try
            {
                products.FillBytes(0, answer.substraction_bytes, buf);
                using var ms = new MemoryStream(buf, 0, answer.substraction_bytes, writable: false);
                using var reader = new BinaryReader(ms);
                sub = new Substraction(reader);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buf);
            }
        }
        else
        {
            List<List<vec3d_t>> contours;
            // No contours means an empty list, and the contour block is not read.
            if (answer.contour_count == 0)
                contours = new(0);
            else
            {
                byte[] buf = ArrayPool<byte>.Shared.Rent(answer.contour_bytes);
                try
                {
                    products.FillBytes(2, answer.contour_bytes, buf);
                    using var ms = new MemoryStream(buf, 0, answer.contour_bytes, writable: false);
                    using var reader = new BinaryReader(ms);
                    contours = Substraction.ContactContoursReadBin(reader);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buf);
                }
            }
            sub = new Substraction(false, answer.contact_contours_area, contours);
        }
        sub.StepIndex = stepIndex;
        return sub;
    }
}
