/*
 * Tests that write cube trees to files and read them back. Each test builds a tree with CbtrKit
 * and saves it with WriteFile or TryWriteFile. It then reopens the file in one of three ways: the
 * plain CubeTree file constructor, CubeTreeFile.LoadByFile, or the rebinding constructor that maps
 * stored attachment keys onto CbtrPickable objects. Every test makes its own temp file or
 * directory and deletes it in finally. The policy test replaces the process-wide
 * PathPolicy.Current and restores it afterwards, so it sits in the NativeGlobals collection and
 * does not run alongside the other tests of that collection.
 */
using Hi.Common.PathUtils;
using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

public class CubeTreeFileIoTests
{
    /// <summary>
    /// A round trip keeps the triangles, the 0.25 resolution and a reference size that was set
    /// after the tree was built.
    /// </summary>
    [Fact]
    public void WrittenTreeReadsBackWithTheSameTrianglesGridAndReferenceSize()
    {
        var file = CbtrKit.TempFile();
        try
        {
            using var tree = CbtrKit.Tree(0.25, 0.75);
            tree.ReferenceSize_mm = 3;
            Assert.True(tree.TryWriteFile(file));
            using var back = new CubeTree(file);
            Assert.Equal(tree.GetTris(), back.GetTris());
            Assert.Equal(0.25, back.Resolution);
            Assert.Equal(3.0, back.ReferenceSize_mm);
            // The plain file constructor does no rebinding, so it leaves RebindStats null; only
            // the rebinding constructor fills it in.
            Assert.Null(back.RebindStats);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void WritingToAPathThatCannotBeWrittenThrowsAndADisposedTreeWritesNothing()
    {
        using var tree = CbtrKit.Tree();
        // The middle directory has a fresh GUID name, so it does not exist and WriteFile fails
        // with exactly IOException.
        var bad = Path.Combine(Path.GetTempPath(), $"no-dir-{Guid.NewGuid():N}", "t.cbtr");
        Assert.Throws<IOException>(() => tree.WriteFile(bad));
        // TryWriteFile turns write failures into false, but a null path still throws rather than
        // returning false.
        Assert.Throws<ArgumentNullException>(() => tree.TryWriteFile(null!));
        // CbtrKit.TempFile gives a path with no file behind it yet. This lets the File.Exists
        // check below prove that the disposed tree created nothing.
        var file = CbtrKit.TempFile();
        tree.Dispose();
        Assert.False(tree.TryWriteFile(file));
        Assert.False(File.Exists(file));
    }

    [Theory]
    [InlineData("text")]
    [InlineData("missing")]
    public void AFileThatIsNotACubeTreeOrIsMissingThrowsInvalidData(string kind)
    {
        var file = CbtrKit.TempFile();
        // The "text" row writes a short text body, and the "missing" row leaves no file at all.
        // Both must be refused with InvalidDataException from the constructor rather than with a
        // file-not-found error.
        if (kind == "text") File.WriteAllText(file, "solid box\nendsolid box\n");
        try { Assert.Throws<InvalidDataException>(() => new CubeTree(file)); }
        finally { File.Delete(file); }
    }

    [Theory]
    [InlineData("short")]
    [InlineData("flipped")]
    public void AValidHeadWithShortOrWrongDataGivesAnEmptyTree(string damage)
    {
        var file = CbtrKit.TempFile();
        try
        {
            using (var tree = CbtrKit.Tree()) tree.WriteFile(file);
            var bytes = File.ReadAllBytes(file);
            // Cutting the file to 118 bytes, or flipping the low bit of byte 130, keeps the head
            // that CheckHead accepts. Loading must then give an empty tree rather than throw.
            if (damage == "short") bytes = bytes[..118];
            else bytes[130] ^= 1;
            File.WriteAllBytes(file, bytes);
            Assert.Equal(CubeTreeFileHeadCheck.CubeTree, CubeTreeFile.CheckHead(file));
            using var back = new CubeTree(file);
            Assert.Empty(back.GetTris());
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void LoadByFileResolvesAgainstItsBaseDirectoryAndChecksTheHead()
    {
        var dir = Directory.CreateTempSubdirectory("cbtr4-").FullName;
        try
        {
            using (var tree = CbtrKit.Tree()) tree.WriteFile(Path.Combine(dir, "a.cbtr"));
            File.WriteAllText(Path.Combine(dir, "b.txt"), "not a tree at all, just some text that is long enough");
            // The relative name "a.cbtr" is resolved against dir, so the tree is found even though
            // the current directory is elsewhere.
            using (var loaded = new CubeTreeFile("a.cbtr", dir).LoadByFile(out var head))
            {
                Assert.Equal(CubeTreeFileHeadCheck.CubeTree, head);
                Assert.Equal(192, loaded!.GetTris().Count);
            }
            // Unlike the constructor, LoadByFile does not throw for a non-tree file; it returns
            // null and reports NotCubeTree through head.
            Assert.Null(new CubeTreeFile("b.txt", dir).LoadByFile(out var notTree));
            Assert.Equal(CubeTreeFileHeadCheck.NotCubeTree, notTree);
            // A file that is absent, a blank name, a null name and the resource-supplied name are
            // all refused the same way: a null result and Missing.
            foreach (var refused in new[] { "c.cbtr", "   ", null, Resources.Strings.GetText108() })
            {
                Assert.Null(new CubeTreeFile(refused!, dir).LoadByFile(out var missing));
                Assert.Equal(CubeTreeFileHeadCheck.Missing, missing);
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>A tree file whose solid cells hold the key of <paramref name="attach"/> (none when null).</summary>
    static string Written(CbtrPickable? attach)
    {
        // The caller owns the returned file and must delete it. Passing null to RebuildAttach
        // gives solid cells that hold no key.
        var file = CbtrKit.TempFile();
        using var tree = CbtrKit.Tree();
        tree.RebuildAttach(attach);
        tree.WriteFile(file);
        return file;
    }

    [Theory]
    [InlineData("mapped", 64, 0, 0)]
    [InlineData("unmapped", 0, 64, 0)]
    [InlineData("to-disposed", 0, 64, 0)]
    [InlineData("none", 0, 0, 64)]
    public void RebindingMapsStoredKeysBackToAttachmentsAndTheRestToUnknown(string kind, long rebound, long unknown, long nulls)
    {
        // old supplies the key that is written into the file, red is the attachment that key maps
        // to, grey is the fallback for unknown keys, and gone is already disposed.
        using var old = new CbtrPickable();
        using var red = new CbtrPickable(new vec3f_t(1, 0, 0));
        using var grey = new CbtrPickable(new vec3f_t(0.5f, 0.5f, 0.5f));
        using var gone = new CbtrPickable();
        gone.Dispose();
        // The "none" row writes no keys at all, so every one of the 64 nodes is counted under
        // Nulls.
        var file = Written(kind == "none" ? null : old);
        try
        {
            // A zero key is skipped, so the pair after it must still be matched.
            var keys = new[] { IntPtr.Zero, kind == "unmapped" ? (IntPtr)8 : old.NativeAttachmentHandle };
            // In "unmapped", key 8 matches nothing that was stored. In "to-disposed", the key
            // matches but its target is disposed. The data rows show that both cases send all 64
            // nodes to the unknown attachment.
            var atts = new[] { grey, kind == "to-disposed" ? gone : red };
            using var tree = new CubeTree(file, keys, atts, grey, out var stats);
            // In every row, Rebound, Unknown and Nulls add up to the 64 nodes, and the tree keeps
            // the same stats it handed out.
            Assert.Equal(new CubeTreeRebindStats { Nodes = 64, Rebound = rebound, Unknown = unknown, Nulls = nulls }, stats);
            Assert.Equal(stats, tree.RebindStats);
            // All cells share one colour: red when rebound, grey when unknown, and white when the
            // file held no keys.
            var expected = rebound > 0 ? red.Rgb : unknown > 0 ? grey.Rgb : new vec3d_t(1, 1, 1);
            Assert.Equal(new[] { expected }, CbtrKit.Colours(tree.GetRgbTrisNativeArray()));
            Assert.Equal(rebound > 0 ? 64 : 0, red.AttachedNodeCount);
            // grey also appears in atts under the zero key, but that pair is skipped, so grey's
            // node count is just the unknown count.
            Assert.Equal((int)unknown, grey.AttachedNodeCount);
        }
        finally { File.Delete(file); }
    }

    [Theory]
    [InlineData("null-list", typeof(ArgumentNullException), "nodeAttachments")]
    [InlineData("null-unknown", typeof(ArgumentNullException), "unknown")]
    [InlineData("length", typeof(ArgumentException), "nodeAttachKeys")]
    [InlineData("disposed-unknown", typeof(ArgumentException), "unknown")]
    [InlineData("not-a-tree", typeof(InvalidDataException), null)]
    public void RebindingRefusesBadArguments(string kind, Type error, string? param)
    {
        using var a = new CbtrPickable();
        using var u = new CbtrPickable();
        if (kind == "disposed-unknown") u.Dispose();
        // Only the "not-a-tree" row writes plain text; every other row gets a valid tree file with
        // no keys.
        var file = kind == "not-a-tree" ? CbtrKit.TempFile() : Written(null);
        if (kind == "not-a-tree") File.WriteAllText(file, "plain text, not a cube tree file");
        try
        {
            // keys always has one entry. The "length" row passes two attachments against it, while
            // the other rows null out the list, null out the fallback, or hand over a disposed
            // fallback. Assert.Throws with a Type checks the exact exception type.
            var e = Assert.Throws(error, () => new CubeTree(file, new[] { (IntPtr)1 },
                kind == "null-list" ? null! : kind == "length" ? new[] { a, a } : new[] { a },
                kind == "null-unknown" ? null! : u, out _));
            // For InvalidDataException the cast yields null, which matches the null param given in
            // that row.
            Assert.Equal(param, (e as ArgumentException)?.ParamName);
        }
        finally { File.Delete(file); }
    }
}

[Collection("NativeGlobals")]
public class CubeTreeFilePolicyTests
{
    /// <summary>
    /// This policy ignores the requested directory, file and access, and always resolves to the
    /// fixed path without refusing.
    /// </summary>
    sealed class Redirect(string to) : PathPolicy
    {
        public override bool TryResolve(string? dir, string? file, PathAccess access, ref string? resolved, ref PathRefusal refusal)
        {
            resolved = to;
            return true;
        }
    }

    [Fact]
    public void LoadByFileReadsWhereTheCurrentPathPolicyResolves()
    {
        var file = CbtrKit.TempFile();
        // PathPolicy.Current is process-wide, so the previous policy is saved here and put back in
        // finally.
        var prior = PathPolicy.Current;
        try
        {
            using (var tree = CbtrKit.Tree()) tree.WriteFile(file);
            PathPolicy.Current = new Redirect(file);
            // The name and the "/nowhere" base do not matter, because the redirect policy decides
            // where LoadByFile reads.
            using (var loaded = new CubeTreeFile("elsewhere.cbtr", "/nowhere").LoadByFile(out var head))
                Assert.Equal((CubeTreeFileHeadCheck.CubeTree, 192), (head, loaded!.GetTris().Count));
        }
        finally { PathPolicy.Current = prior; File.Delete(file); }
    }
}
