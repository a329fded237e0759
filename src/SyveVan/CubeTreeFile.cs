/*
 * Refers to a saved tree file by a path relative to a base directory, and loads it only after a
 * cheap header check accepts it. LoadByFile resolves the path through the current path policy,
 * runs CheckHead, and only then builds the tree. A file whose load threw InvalidDataException is
 * remembered by path, size and last write time, so later calls return at once until the file
 * changes or ForgetRefusedRead is called. The XML constructor, MakeXmlSource and Reg let the
 * reference round-trip through an XFactory keyed by XName.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using System.Xml.Linq;
using Resources;

namespace SyveVan;

/// <summary>
/// <see cref="CubeTree"/> を保存したファイルへの参照．
/// ファイルは <see cref="SourceFile"/>（<see cref="BaseDirectory"/> からの相対パス）で指す．
/// </summary>
[DisplayName("Meshed Geometry File")]
public class CubeTreeFile : IMakeXmlSource, ISourceFile, IToPresentDto
{
    #region ISourceFile

    private string? baseDirectory = null;
    /// <summary>ファイルの参照を相対参照で記述する場合，ベースとなるディレクトリ．</summary>
    public string? BaseDirectory {
        get { return baseDirectory; }
        set { baseDirectory = value; }
    }

    private string? sourceFile = null;
    public string? SourceFile {
        get { return sourceFile; }
        set { sourceFile = value; }
    }

    /// <summary>ファイルを読みに行き木として取り込む．取り込めないときは null．</summary>
    public CubeTree? LoadByFile()
    => LoadByFile(out var _);

    /// <summary>先頭検査付きの読み込み．headCheck は取り込み時点の確認結果 — CubeTree 以外は木を得られない．</summary>
    public CubeTree? LoadByFile(out CubeTreeFileHeadCheck headCheck)
    {
        // Missing is the default result, so an unset source file or a path the policy refuses
        // reports Missing rather than NotCubeTree.
        headCheck = CubeTreeFileHeadCheck.Missing;
        if (this.SourceFile == null || this.SourceFile == Strings.GetText108()) return null;
        string? resolvedPath = null;
        PathRefusal refusal = default;
        if (!PathPolicy.Current.TryResolve(this.BaseDirectory, this.SourceFile, PathAccess.ExternalRead, ref resolvedPath, ref refusal)) {
            return null;
        }
        headCheck = CheckHead(resolvedPath!);
        if (headCheck != CubeTreeFileHeadCheck.CubeTree) return null;
        var attempted = FileStamp.Capture(resolvedPath!);
        // Record equality compares path, length and last write time, so a rewritten file gets a
        // fresh attempt. A null stamp from a vanished file never matches.
        if (attempted != null && attempted.Equals(lastRefusedRead)) {
            headCheck = CubeTreeFileHeadCheck.NotCubeTree;
            return null; // 同じファイルの再試行の打ち止め — 初回の拒否を記憶している（ForgetRefusedRead で解除）
        }
        // Only InvalidDataException is caught here; other exceptions from the tree constructor
        // reach the caller and do not mark the file as refused.
        try {
            return new CubeTree(resolvedPath!);
        } catch(InvalidDataException) {
            // 木として取り込めない — 同じファイルの再試行を断つために記憶する．
            lastRefusedRead = attempted;
            headCheck = CubeTreeFileHeadCheck.NotCubeTree;
            return null;
        }
    }

    /// <summary>拒否の記憶を解除し，同じファイルの再試行を認める．</summary>
    public void ForgetRefusedRead() => lastRefusedRead = null;

    #endregion

    /// <summary>木データ本体の末尾に続くマジック．</summary>
    private static ReadOnlySpan<byte> MagicBytes => "WCTREF01"u8;

    /// <summary>ファイル先頭の内容を調べ，木ファイルであるかを判定する．</summary>
    public static CubeTreeFileHeadCheck CheckHead(string file)
    {
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return CubeTreeFileHeadCheck.Missing;
        // 132 bytes covers the largest length-checked layout: a 116-byte format 4 body followed by
        // the 16 extra bytes whose first eight must equal MagicBytes.
        Span<byte> head = stackalloc byte[132];
        int read;
        long fileLength;
        try {
            // Sharing ReadWrite and Delete lets the check run while other handles write to or
            // delete the file. A file removed after the File.Exists test is caught below and
            // reported as Missing.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fileLength = stream.Length;
            // A short file is not an error: only the bytes actually read are passed on, so a file
            // under 20 bytes fails the first length test.
            read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        } catch(FileNotFoundException) {
            return CubeTreeFileHeadCheck.Missing;
        } catch(DirectoryNotFoundException) {
            return CubeTreeFileHeadCheck.Missing;
        }
        if (!IsRecognizedHead(head[..read], fileLength)) return CubeTreeFileHeadCheck.NotCubeTree;
        return CubeTreeFileHeadCheck.CubeTree;
    }

    /// <summary>
    /// 先頭の内容とファイル長が，認識できる木ファイルのものであるか．
    /// </summary>
    private static bool IsRecognizedHead(ReadOnlySpan<byte> head, long fileLength)
    {
        if (head.Length < 20) return false;
        int nodeCountCat1 = BinaryPrimitives.ReadInt32LittleEndian(head);
        if (nodeCountCat1 < 0 || nodeCountCat1 > 26) return false;
        int format = BinaryPrimitives.ReadInt32LittleEndian(head[4..]);
        // Format 8 is accepted on the head alone, with no file-length test. It needs at least 118
        // bytes, and the int16 at offset 116 must have no bits above the low byte, so its value
        // must be from 0 to 255.
        if (format == 8) {
            if (head.Length < 118) return false;
            return (BinaryPrimitives.ReadInt16LittleEndian(head[116..]) & ~0xFF) == 0;
        }
        int treeByteLength = TreeByteLength(head);
        if (treeByteLength == 0) return false;
        if (head.Length < treeByteLength) return false;
        // A file is accepted either as exactly the body, or as the body plus 16 bytes whose first
        // eight equal MagicBytes. For format 4 that means a length of 116 or 132; for formats 1
        // and 2, a length of 20 or 36.
        if (fileLength == treeByteLength) return true;
        if (fileLength == treeByteLength + 16 && head.Length >= treeByteLength + 16)
            return head.Slice(treeByteLength, MagicBytes.Length).SequenceEqual(MagicBytes);
        return false;
    }

    /// <summary>形式ごとの木データ本体のバイト長．不明な形式は 0．</summary>
    private static int TreeByteLength(ReadOnlySpan<byte> head)
    {
        if (head.Length < 20) return 0;
        int ver = BinaryPrimitives.ReadInt32LittleEndian(head[4..]);
        switch(ver) {
            case 1:
            case 2:
                return 20;
            case 4:
                return 116;
            default:
                return 0;
        }
    }

    /// <summary>直近に読み込みを拒否したファイルの同一性（パス・サイズ・更新時刻）．同じファイルの再試行を断つ．</summary>
    private volatile FileStamp? lastRefusedRead;

    public CubeTreeFile() {}

    public CubeTreeFile(string relFile, string baseDirectory)
    {
        this.SourceFile = relFile;
        this.BaseDirectory = baseDirectory;
    }

    public CubeTreeFile( XElement src, string baseDirectory )
    {
        this.BaseDirectory = baseDirectory;
        if (src.Value != null)
            this.SourceFile = src.Value;
    }

    public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName, SourceFile);
    }

    public static string XName {
        get { return Strings.GetText107(); }
    }

    #region Reg

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd keeps any generator already registered under XName, so calling Reg again has no
        // effect. A null factory means XFactory.Default.
        factory.Generators.TryAdd(
            CubeTreeFile.XName,
            (src, baseDirectory, relFile, progress, res) => new CubeTreeFile(src, baseDirectory));
    }

    #endregion

    /// <summary>ファイルの同一性の記録（パス・サイズ・更新時刻）．</summary>
    private sealed record FileStamp(string Path, long Length, DateTime LastWriteUtc)
    {
        public static FileStamp? Capture(string path)
        {
            var info = new FileInfo(path);
            return !info.Exists ? null : new FileStamp(path, info.Length, info.LastWriteTimeUtc);
        }
    }

    #region Additional

    public object ToPresentDto()
    {
        return new Dictionary<string, object>
        {
            [Strings.GetText109()] = Strings.GetText107(),
            [Strings.GetText110()] = this.SourceFile ?? string.Empty,
        };
    }

    #endregion
}
