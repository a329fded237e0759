/*
 * Declares the core.dll entry points for one machining geometry step and checks that the managed
 * request and answer structs match the native memory layout those entry points expect. GeomStepRun
 * fills a GeomStepAnswer whose products handle is later read with GeomStepGetBytes and freed with
 * GeomStepDelete. The static constructor runs before the first call to any of these methods and
 * compares each struct's size and each field's byte offset against fixed numbers. On any mismatch
 * it throws, so the type fails to initialize and no native call is ever made with a misaligned
 * struct.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Hi.Machining;

namespace CubeTreeDemo;

internal static class NativeMethods
{
    /// <summary>Runs one machining geometry step synchronously. The return value is the
    /// step's status.</summary>
    [DllImport("core.dll", EntryPoint = "machining_geom_step__run")]
    internal static extern int GeomStepRun(
        in GeomStepRequest request,
        double[] zKeys,
        double[] zDzs,
        int zKeyCount,
        double[] zrZ,
        int zrZCount,
        out GeomStepAnswer answer);

    /// <summary>Copies one block of a products bundle into <c>dst</c>. The return value
    /// is the number of bytes copied.</summary>
    [DllImport("core.dll", EntryPoint = "machining_geom_step__get_bytes")]
    internal static extern int GeomStepGetBytes(nint products, int kind, [Out] byte[] dst, int size);

    /// <summary>
    /// Frees a products bundle returned by GeomStepRun; GeomStepProducts makes this happen at most
    /// once per handle by swapping its pointer to zero first.
    /// </summary>
    [DllImport("core.dll", EntryPoint = "machining_geom_step__delete")]
    internal static extern void GeomStepDelete(nint products);

    static NativeMethods()
    {
        // Sizes are checked before offsets, so trailing padding or a missing last field is caught
        // too: spring_back_allowance_mm at 608 plus its 8 bytes gives the 616 total.
        CheckStructSize<GeomStepRequest>(616);
        // The default instance only supplies addresses; every field ref below points into this
        // same local, so the measured distances are true offsets.
        GeomStepRequest request = default;
        CheckFieldOffset(ref request, ref request.cube_tree, nameof(request.cube_tree), 0);
        CheckFieldOffset(ref request, ref request.attachment, nameof(request.attachment), 8);
        CheckFieldOffset(ref request, ref request.operand, nameof(request.operand), 16);
        // The gap from 24 to 152 is 128 bytes, sixteen doubles, the same span as
        // workpiece_to_tool_running from 152 to 280.
        CheckFieldOffset(ref request, ref request.convex_mat, nameof(request.convex_mat), 24);
        CheckFieldOffset(ref request, ref request.workpiece_to_tool_running, nameof(request.workpiece_to_tool_running), 152);
        CheckFieldOffset(ref request, ref request.seq_on_tool_running_pre, nameof(request.seq_on_tool_running_pre), 280);
        CheckFieldOffset(ref request, ref request.seq_on_tool_running_cur, nameof(request.seq_on_tool_running_cur), 408);
        CheckFieldOffset(ref request, ref request.moving_dir_on_tool_running, nameof(request.moving_dir_on_tool_running), 536);
        CheckFieldOffset(ref request, ref request.resolution, nameof(request.resolution), 560);
        CheckFieldOffset(ref request, ref request.bottom_radius, nameof(request.bottom_radius), 568);
        CheckFieldOffset(ref request, ref request.actual_tip_feedrate_mmds, nameof(request.actual_tip_feedrate_mmds), 576);
        CheckFieldOffset(ref request, ref request.mode, nameof(request.mode), 584);
        CheckFieldOffset(ref request, ref request.step_index, nameof(request.step_index), 588);
        CheckFieldOffset(ref request, ref request.is_sweeping, nameof(request.is_sweeping), 592);
        CheckFieldOffset(ref request, ref request.build_products, nameof(request.build_products), 596);
        CheckFieldOffset(ref request, ref request.build_engagement, nameof(request.build_engagement), 600);
        CheckFieldOffset(ref request, ref request.chip_stock_truncation, nameof(request.chip_stock_truncation), 604);
        CheckFieldOffset(ref request, ref request.spring_back_allowance_mm, nameof(request.spring_back_allowance_mm), 608);
        // reserved at 132 plus four bytes ends the answer at exactly 136.
        CheckStructSize<GeomStepAnswer>(136);
        GeomStepAnswer answer = default;
        CheckFieldOffset(ref answer, ref answer.products, nameof(answer.products), 0);
        CheckFieldOffset(ref answer, ref answer.engagement, nameof(answer.engagement), 8);
        // bbox_min spans 16 to 40, 24 bytes or three doubles, matching moving_dir_on_tool_running
        // from 536 to 560 in the request.
        CheckFieldOffset(ref answer, ref answer.bbox_min, nameof(answer.bbox_min), 16);
        CheckFieldOffset(ref answer, ref answer.bbox_max, nameof(answer.bbox_max), 40);
        CheckFieldOffset(ref answer, ref answer.contact_contours_area, nameof(answer.contact_contours_area), 64);
        CheckFieldOffset(ref answer, ref answer.plural_cutting_width_mm, nameof(answer.plural_cutting_width_mm), 72);
        CheckFieldOffset(ref answer, ref answer.mrr_mm3ds, nameof(answer.mrr_mm3ds), 80);
        CheckFieldOffset(ref answer, ref answer.has_substraction, nameof(answer.has_substraction), 88);
        CheckFieldOffset(ref answer, ref answer.is_touched, nameof(answer.is_touched), 92);
        CheckFieldOffset(ref answer, ref answer.contour_count, nameof(answer.contour_count), 96);
        CheckFieldOffset(ref answer, ref answer.point_count, nameof(answer.point_count), 100);
        CheckFieldOffset(ref answer, ref answer.substraction_bytes, nameof(answer.substraction_bytes), 104);
        CheckFieldOffset(ref answer, ref answer.contour_bytes, nameof(answer.contour_bytes), 108);
        CheckFieldOffset(ref answer, ref answer.has_products, nameof(answer.has_products), 112);
        CheckFieldOffset(ref answer, ref answer.has_engagement, nameof(answer.has_engagement), 116);
        CheckFieldOffset(ref answer, ref answer.engagement_bytes, nameof(answer.engagement_bytes), 120);
        CheckFieldOffset(ref answer, ref answer.attached, nameof(answer.attached), 124);
        CheckFieldOffset(ref answer, ref answer.spring_back_graze, nameof(answer.spring_back_graze), 128);
        CheckFieldOffset(ref answer, ref answer.reserved, nameof(answer.reserved), 132);
    }

    internal static void CheckStructSize<T>(int expected)
    {
        // Unsafe.SizeOf measures the struct as laid out in managed memory, padding included.
        int actual = Unsafe.SizeOf<T>();
        if (actual != expected)
            throw new InvalidOperationException($"{typeof(T).Name}: {actual} != {expected}.");
    }

    internal static void CheckFieldOffset<TStruct, TField>(ref TStruct instance, ref TField field, string name, int expected)
    {
        // Both refs are reinterpreted as byte refs so ByteOffset returns the plain address
        // difference; for request.mode that is 584 when the layout matches.
        int actual = (int)Unsafe.ByteOffset(
            in Unsafe.As<TStruct, byte>(ref instance), in Unsafe.As<TField, byte>(ref field));
        // A shifted field yields a message such as "GeomStepRequest.mode: 580 != 584." naming the
        // struct and field.
        if (actual != expected)
            throw new InvalidOperationException($"{typeof(TStruct).Name}.{name}: {actual} != {expected}.");
    }
}
