/*
 * Stores one step's contact result as a keyed record: a touched flag, the contact area and the
 * contact contours. It can be copied from an UnmanagedSubstraction, written to and read from
 * binary, drawn, and used to grow a bounding box. The contours are also exposed as a byte array
 * that uses the same contour encoding as the binary form.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Hi.Common;
using Hi.Disp;
using SyraVo;

namespace SyveVan;

public class Substraction : IWriteBin, IExpandToBox3d, IDisplayee
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int StepIndex { get; set; }

    public bool IsTouched { get; init; }

    public double ContactContoursArea { get; init; }

    /// <summary>
    /// Null when never assigned, when set to null through ContactContoursByteArray, or when read
    /// from binary for an untouched step.
    /// </summary>
    public List<List<vec3d_t>> ContactContours { get; private set; }

    public Substraction()
    {
    }

    public Substraction(UnmanagedSubstraction unmanagedSubstraction)
    {
        IsTouched = unmanagedSubstraction.IsTouched;
        ContactContoursArea = unmanagedSubstraction.ContactContoursArea;
        ContactContours = unmanagedSubstraction.ContactContours;
    }

    public Substraction(bool isTouched, double contactContoursArea, List<List<vec3d_t>> contactContours)
    {
        IsTouched = isTouched;
        ContactContoursArea = contactContoursArea;
        ContactContours = contactContours;
    }


    private void ContactContoursWriteBin(BinaryWriter a)
    {
        ContactContoursWriteBin(ContactContours, a);
    }

    private void ReadContactContours(BinaryReader a)
    {
        ContactContours = ContactContoursReadBin(a);
    }

    /// <summary>
    /// Byte form of ContactContours, or null when ContactContours is null. Setting it decodes the
    /// bytes and replaces the contours.
    /// </summary>
    public byte[]? ContactContoursByteArray
    {
        get => ContactContours == null ? null : BinIoUtil.GetBytesWithWriter(ContactContoursWriteBin);
        set
        {
            if (value != null)
                BinIoUtil.RunWithReader(ReadContactContours, value);
            else
                ContactContours = null;
        }
    }

    /// <summary>
    /// Reads the fields in the order WriteBin writes them. Contours are present in the stream only
    /// when IsTouched is true.
    /// </summary>
    public Substraction(BinaryReader reader)
    {
        StepIndex = reader.ReadInt32();
        IsTouched = reader.ReadBoolean();
        ContactContoursArea = reader.ReadDouble();
        if (IsTouched) ContactContours = ContactContoursReadBin(reader);
    }

    public void WriteBin(BinaryWriter writer)
    {
        writer.Write(StepIndex);
        writer.Write(IsTouched);
        writer.Write(ContactContoursArea);
        if (IsTouched) ContactContoursWriteBin(ContactContours, writer);
    }

    /// <summary>
    /// The layout is an int32 contour count, then, for each contour, an int32 point count followed
    /// by its points.
    /// </summary>
    public static List<List<vec3d_t>> ContactContoursReadBin(BinaryReader reader)
    {
        int outer = reader.ReadInt32();
        return new List<List<vec3d_t>>(Enumerable.Range(0, outer).Select(_ =>
            new List<vec3d_t>(Enumerable.Range(0, reader.ReadInt32()).Select(_ => new vec3d_t(reader)))));
    }

    public static void ContactContoursWriteBin(List<List<vec3d_t>> contactContours, BinaryWriter writer)
    {
        writer.Write(contactContours.Count);
        foreach (var contour in contactContours)
        {
            writer.Write(contour.Count);
            foreach (var point in contour)
            {
                point.WriteBin(writer);
            }
        }
    }

    /// <summary>
    /// Draws each contour as a closed loop of line segments: every point pairs with the next, and
    /// the last wraps to the first. A triangle gives three segments and 18 doubles, the last
    /// segment running from point 2 back to point 0. An empty contour adds nothing and never
    /// reaches the modulo.
    /// </summary>
    internal static void DrawContours(List<List<vec3d_t>> contours, Bind bind)
    {
        int totalPointCount = 0;
        foreach (var contour in contours)
        {
            totalPointCount += contour.Count;
        }
        double[] buf = new double[totalPointCount * 2 * 3];
        int index = 0;
        foreach (var contour in contours)
        {
            int nEdges = contour.Count;
            for (int iEdge = 0; iEdge < nEdges; iEdge++)
            {
                buf[index++] = contour[iEdge].x;
                buf[index++] = contour[iEdge].y;
                buf[index++] = contour[iEdge].z;
                buf[index++] = contour[(iEdge + 1) % nEdges].x;
                buf[index++] = contour[(iEdge + 1) % nEdges].y;
                buf[index++] = contour[(iEdge + 1) % nEdges].z;
            }
        }

        Drawing.Display(bind, buf, Stamp.Default, 1);
    }

    public void Display(Bind bind)
    {
        // An untouched result read from binary has no contour list, so there is nothing to draw.
        if (ContactContours == null) return;
        DrawContours(ContactContours, bind);
    }

    public void ExpandToBox3d(ref box3d_t dst)
    {
        // Leaves dst unchanged when there are no contours.
        if (ContactContours == null || !ContactContours.Any()) return;
        foreach (var pt in ContactContours.SelectMany(single => single))
        {
            dst = dst.Expanded(pt);
        }
    }
}
