/*
 * Pairs a Pickable with a native attachment handle that carries a colour, a priority and a
 * highlight state. The constructors create the handle with a NaN priority. Most members read the
 * field into a local, check it for zero, and then forward to the native side; when the handle is
 * zero they return defaults. Mouse enter and leave switch the highlight before passing the event
 * to the base class. Dispose atomically takes the handle, deletes it once, then disposes the base.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Hi.Disp;
using SyraVo;
using Hi.Native;

namespace SyveVan
{

    public class CbtrPickable : Pickable
    {
        /// <summary>
        /// This is the native attachment handle. It is zeroed by Dispose. It is a field so that
        /// Interlocked.Exchange can take it by reference.
        /// </summary>
        internal nint attachmentPtr;

        /// <summary>
        /// The native query functions return integer flags. Callers treat any non-zero value as
        /// true.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__is_attached")]
        internal static extern long CbtrAttachmentIsAttached(nint attachment);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__highlight")]
        internal static extern void CbtrAttachmentHighlight(nint attachment, int highlighted);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__new")]
        internal static extern unsafe nint CbtrAttachmentNew(picking_mark_t* mark, double priority, ref vec3f_t rgb);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__delete")]
        internal static extern void CbtrAttachmentDelete(nint attachment);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__get_attachment_priority")]
        internal static extern double CbtrAttachmentGetAttachmentPriority(nint attachment);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__set_attachment_priority")]
        internal static extern void CbtrAttachmentSetAttachmentPriority(nint attachment, double priority);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__new_with_cap")]
        private static extern unsafe nint CbtrAttachmentNewWithCap(picking_mark_t* mark, double priority, ref vec3f_t rgb, nuint nodeMapBucketCount);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__ref_rgb")]
        internal static extern ref vec3f_t CbtrAttachmentRefRgb(nint attachment);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__set_rgb")]
        internal static extern void CbtrAttachmentSetRgb(nint attachment, float r, float g, float b);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__is_color_table_covered")]
        internal static extern int CbtrAttachmentIsColorTableCovered(nint attachment);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__clean_attached_nodes_drawing_cache")]
        internal static extern void CbtrAttachmentCleanAttachedNodesDrawingCache(nint attachment);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__shrink_to_fit_node_map")]
        internal static extern void CbtrAttachmentShrinkToFitNodeMap(nint attachment);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__node_map_bucket_count")]
        internal static extern nuint CbtrAttachmentNodeMapBucketCount(nint attachment);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__node_map_size")]
        internal static extern nuint CbtrAttachmentNodeMapSize(nint attachment);
        [DllImport("core.dll", EntryPoint = "cbtr_attachment__detach_from_nodes")]
        internal static extern void CbtrAttachmentDetachFromNodes(nint attachment);

        public IntPtr NativeAttachmentHandle => attachmentPtr;


        /// <summary>
        /// With no colour given, the attachment is white.
        /// </summary>
        public CbtrPickable() : this(new vec3f_t(1.0f, 1.0f, 1.0f)) { }

        public unsafe CbtrPickable(vec3f_t rgb)
        {
            // The priority starts as NaN. The getter also reports NaN when the handle is zero.
            attachmentPtr = CbtrAttachmentNew(mark, priority: double.NaN, ref rgb);
        }

        protected unsafe CbtrPickable(vec3f_t rgb, int nodeMapBucketHint)
        {
            // Math.Max clamps the hint to at least 1 before the cast to nuint. For example, a hint
            // of -5 or 0 becomes 1 instead of wrapping to a huge unsigned value.
            attachmentPtr =
                CbtrAttachmentNewWithCap(mark, priority: double.NaN, ref rgb,
                    (nuint)Math.Max(1, nodeMapBucketHint));
        }

        public virtual vec3d_t Rgb
        {
            get
            {
                // The field is copied to a local once, so the zero check and the native call use
                // the same handle even if Dispose clears the field at the same time.
                IntPtr p = attachmentPtr;
                if (p == IntPtr.Zero)
                    return new vec3d_t(1, 1, 1);
                // This is a reference into native memory. It is converted to a double vector
                // straight away.
                ref vec3f_t native = ref CbtrAttachmentRefRgb(p);
                return new vec3d_t(native);
            }

            set
            {
                IntPtr p = attachmentPtr;
                if (p == IntPtr.Zero)
                    return;
                // The colour is narrowed from double to float before it is sent to the native
                // side.
                vec3f_t f = new(value);
                CbtrAttachmentSetRgb(p, f.x, f.y, f.z);
            }
        }

        /// <summary>
        /// Reads false when there is no handle; otherwise it reads true when the native flag is
        /// non-zero.
        /// </summary>
        public bool IsColorTableCovered =>
            attachmentPtr != IntPtr.Zero && CbtrAttachmentIsColorTableCovered(attachmentPtr) != 0;

        public virtual double AttachmentPriority
        {
            get => attachmentPtr == IntPtr.Zero ? double.NaN :
                CbtrAttachmentGetAttachmentPriority(attachmentPtr);
            set
            {
                IntPtr p = attachmentPtr;
                if (p != IntPtr.Zero)
                    CbtrAttachmentSetAttachmentPriority(p, value);
            }
        }

        public void Highlight(bool b)
        {
            // The bool is passed to the native side as 1 or 0.
            CbtrAttachmentHighlight(attachmentPtr, b ? 1 : 0);
        }

        public void CleanAttachedCbtrNodesDrawingCache()
        {
            CbtrAttachmentCleanAttachedNodesDrawingCache(attachmentPtr);
        }

        public void ShrinkToFitNodeMap()
        {
            CbtrAttachmentShrinkToFitNodeMap(attachmentPtr);
        }

        public bool IsAttached
        {
            get
            {
                var h = attachmentPtr;
                return h != IntPtr.Zero && CbtrAttachmentIsAttached(h) != 0;
            }
        }

        /// <summary><c>cbtr_attachment__node_map_bucket_count(attachmentPtr)</c>.</summary>
        public int NodeMapBucketCount =>
            attachmentPtr == IntPtr.Zero ? 0 :
            checked((int)CbtrAttachmentNodeMapBucketCount(attachmentPtr));

        /// <summary><c>cbtr_attachment__node_map_size(attachmentPtr)</c>.</summary>
        public int AttachedNodeCount =>
            attachmentPtr == IntPtr.Zero ? 0 :
            checked((int)CbtrAttachmentNodeMapSize(attachmentPtr));

        internal void DetachAttachedNodes()
        {
            // Without a handle there are no nodes to detach, so the call is skipped.
            if (attachmentPtr != IntPtr.Zero)
                CbtrAttachmentDetachFromNodes(attachmentPtr);
        }

        public override void OnMouseEnter(ui_event_type e, DispEngine dispEngine)
        {
            // The highlight is switched before the base handler runs, and the same order holds on
            // leave.
            Highlight(true);
            base.OnMouseEnter(e, dispEngine);
        }

        public override void OnMouseLeave(ui_event_type e, DispEngine dispEngine)
        {
            Highlight(false);
            base.OnMouseLeave(e, dispEngine);
        }

        protected override void Dispose(bool disposing)
        {
            // Exchange both takes the handle and zeroes the field in one step. Only one caller
            // receives a non-zero value, so the native delete runs at most once across repeated or
            // concurrent Dispose calls.
            IntPtr p = Interlocked.Exchange(ref attachmentPtr, IntPtr.Zero);
            if (p != IntPtr.Zero)
                CbtrAttachmentDelete(p);
            // The base is disposed after the native handle is gone.
            base.Dispose(disposing);
        }
    }
}
