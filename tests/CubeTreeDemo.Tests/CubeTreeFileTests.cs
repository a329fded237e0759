/*
 * Tests for CubeTreeFile outside of loading. The theory builds head files byte by byte and checks
 * what the static CheckHead reports for each. Two facts tests cover the XML round trip through a
 * registered XFactory generator and the dictionary that ToPresentDto returns.
 */
using System.Text;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

public class CubeTreeFileTests
{
    const CubeTreeFileHeadCheck Tree = CubeTreeFileHeadCheck.CubeTree, Not = CubeTreeFileHeadCheck.NotCubeTree;

    // A head: int32 first, int32 format, zeros to length, an optional int16 at 116, an optional 16-byte trailer.
    // Length -1: no file.
    [Theory]
    [InlineData(0, 1, -1, null, -1, CubeTreeFileHeadCheck.Missing)]
    [InlineData(0, 1, 20, null, -1, Tree)]
    [InlineData(26, 2, 20, null, -1, Tree)]
    [InlineData(3, 4, 116, null, -1, Tree)]
    [InlineData(3, 1, 20, "WCTREF01", -1, Tree)]
    [InlineData(3, 4, 116, "WCTREF01", -1, Tree)]
    [InlineData(3, 1, 20, "WCTREF02", -1, Not)]
    [InlineData(3, 1, 21, null, -1, Not)]
    [InlineData(3, 4, 20, null, -1, Not)]
    [InlineData(3, 1, 19, null, -1, Not)]
    [InlineData(3, 3, 20, null, -1, Not)]
    [InlineData(27, 1, 20, null, -1, Not)]
    [InlineData(-1, 1, 20, null, -1, Not)]
    [InlineData(3, 8, 118, null, 0x00FF, Tree)]
    [InlineData(3, 8, 118, null, 0x0100, Not)]
    [InlineData(3, 8, 117, null, -1, Not)]
    [InlineData(27, 8, 118, null, 0, Not)]
    public void CheckHeadRecognizesTreeFilesByHeadLengthAndTrailer(int first, int format, int length, string? trailer, int at116, CubeTreeFileHeadCheck expected)
    {
        // The .ctr name, unlike .cbtr elsewhere, still passes in the accepted rows, so the checks
        // below depend on the file's bytes.
        var file = Path.Combine(Path.GetTempPath(), $"ctf-{Guid.NewGuid():N}.ctr");
        if (length < 0)
        {
            // With no file, CheckHead reports Missing both for the unused temp path and for an
            // empty string.
            Assert.Equal((expected, expected), (CubeTreeFile.CheckHead(file), CubeTreeFile.CheckHead("")));
            return;
        }
        // The rows accept format 1 or 2 at length 20, 4 at 116, and 8 at 118 when the int16 is at
        // most 0x00FF. They accept a first field from 0 to 26 but not 27 or -1, and they reject
        // any other length, including 21, 19 and 117.
        var bytes = new byte[length];
        BitConverter.GetBytes(first).CopyTo(bytes, 0);
        if (length >= 8) BitConverter.GetBytes(format).CopyTo(bytes, 4);
        // The int16 goes into bytes 116 and 117, so it is only set in rows of length 118.
        if (at116 >= 0) BitConverter.GetBytes((short)at116).CopyTo(bytes, 116);
        // The trailer is the row's eight characters followed by "ABCDEFGH", giving 16 bytes after
        // the head. Only the "WCTREF01" prefix is accepted.
        if (trailer != null) bytes = bytes.Concat(Encoding.ASCII.GetBytes(trailer + "ABCDEFGH")).ToArray();
        try
        {
            File.WriteAllBytes(file, bytes);
            Assert.Equal(expected, CubeTreeFile.CheckHead(file));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void XmlElementReadsBackThroughTheRegisteredGeneratorAndRegKeepsTheFirst()
    {
        var factory = new XFactory();
        CubeTreeFile.Reg(factory);
        // The written element holds only the source file. The base directory given here is not
        // stored, and the reader supplies its own.
        var xml = new CubeTreeFile("parts/a.ctr", "/old").MakeXmlSource("/ignored", "x.xml", false);
        Assert.Equal(new XElement(CubeTreeFile.XName, "parts/a.ctr").ToString(), xml.ToString());
        // Reg has added a generator under XName. Calling it with "/new" yields a CubeTreeFile with
        // the original file name and the new base directory.
        var back = Assert.IsType<CubeTreeFile>(factory.Generators[CubeTreeFile.XName](xml, "/new", "x.xml", null));
        Assert.Equal(("parts/a.ctr", "/new"), (back.SourceFile, back.BaseDirectory));

        // When a generator is already registered under XName, Reg leaves it in place.
        XGenerator first = (e, d, f, p, r) => "first";
        var other = new XFactory();
        other.Generators[CubeTreeFile.XName] = first;
        CubeTreeFile.Reg(other);
        Assert.Same(first, other.Generators[CubeTreeFile.XName]);
    }

    [Fact]
    public void PresentDtoNamesTheKindAndTheFile()
    {
        var dto = Assert.IsType<Dictionary<string, object>>(new CubeTreeFile("a.ctr", "/b").ToPresentDto());
        Assert.Equal(new Dictionary<string, object> { [global::Resources.Strings.GetText109()] = CubeTreeFile.XName, [global::Resources.Strings.GetText110()] = "a.ctr" }, dto);
        // A default CubeTreeFile presents its file as an empty string, not null.
        Assert.Equal("", ((Dictionary<string, object>)new CubeTreeFile().ToPresentDto())[global::Resources.Strings.GetText110()]);
    }
}
