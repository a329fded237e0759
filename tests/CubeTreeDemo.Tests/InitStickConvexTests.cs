/*
 * Tests how InitStickConvex objects are created and shared. With no CloudTokenProvider, TryCreate
 * builds the tool in process and TryShare hands out handles over one native pointer. The shared
 * share count falls as each handle is disposed, and the pointer outlives the owner. With a
 * provider, each token result that yields no stick makes TryCreate return null with a problem
 * string. The tests record how often the provider was asked and which import statuses were
 * reported. Because the provider is static, the class runs in the serialized NativeGlobals
 * collection.
 */
using Hi.Milling.Apts;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

// TryCreate reads the static CloudTokenProvider.
[Collection("NativeGlobals")]
public class InitStickConvexTests
{
    /// <summary>
    /// Flute height 20, which the provider asserts at each ask; GeomStepTests also builds its stick
    /// operand from this tool.
    /// </summary>
    internal static GeneralApt Tool() => new(10, 1, 4, 1, 0, 0, 20);

    [Fact]
    public void WithoutAProviderTheToolIsBuiltInProcessAndSharesOutliveTheOwner()
    {
        // Cleared because the static provider may have been left set by another test.
        InitStickConvex.CloudTokenProvider = null;
        var owner = InitStickConvex.TryCreate(Tool(), out var problem)!;
        Assert.Null(problem);
        var ptr = owner.InitStickConvexPtr;
        Assert.NotEqual(0, ptr);

        var a = owner.TryShare()!;
        var b = a.TryShare()!;
        // Three holders share one pointer: the owner, a, and b taken from a.
        Assert.Equal(3, owner.ShareCount);
        Assert.Equal(ptr, b.InitStickConvexPtr);
        a.Dispose();
        // The second dispose of a is a no-op: the count drops only once, from 3 to 2, and a can no
        // longer share.
        a.Dispose();
        Assert.Equal(0, a.InitStickConvexPtr);
        Assert.Null(a.TryShare());
        Assert.Equal(2, owner.ShareCount);

        owner.Dispose();
        Assert.Equal(0, owner.InitStickConvexPtr);
        // Disposing the owner clears only its own pointer. b keeps the native object, and the
        // count falls to 1, then to 0 once b is disposed.
        Assert.Equal(ptr, b.InitStickConvexPtr);
        Assert.Equal(1, b.ShareCount);
        b.Dispose();
        Assert.Equal(0, b.ShareCount);
    }

    // The stand-in core refuses every token with -1. Problems are made of hidden keys.
    [Theory]
    [InlineData("refused", 1, "GetText130-1GetText131", "-1")]
    [InlineData("refusedCached", 2, "GetText130-1GetText131", "-1,-1")]
    [InlineData("reportThrows", 1, "GetText130-1GetText131GetText132InvalidOperationExceptionGetText125r", "-1")]
    [InlineData("unavailable", 1, "gone", "")]
    [InlineData("unavailableCached", 1, "gone", "")]
    [InlineData("empty", 1, "GetText126", "")]
    [InlineData("null", 1, "GetText126", "")]
    [InlineData("throws", 1, "GetText124InvalidOperationExceptionGetText125p", "")]
    public void ACloudTokenThatDoesNotGiveAStickGivesItsProblem(string kind, int asks, string want, string reports)
    {
        var reported = new List<int>();
        int calls = 0;
        try
        {
            InitStickConvex.CloudTokenProvider = apt =>
            {
                calls++;
                Assert.Equal(20, apt.FluteHeight_mm);
                // In the reportThrows case the status is recorded before the throw, so "-1" still
                // appears while the exception text goes into the problem.
                Action<int> report = kind == "reportThrows"
                    ? _ => { reported.Add(_); throw new InvalidOperationException("r"); }
                    : reported.Add;
                // A refused cached token leads to a second ask and a second report, while a cached
                // unavailable result is asked for only once.
                return kind switch
                {
                    "refused" or "reportThrows" => new() { Token = "t", MidB64u = "m", AptKey = "k", ReportImportStatus = report },
                    "refusedCached" => new() { Token = "t", MidB64u = "m", AptKey = "k", FromCache = true, ReportImportStatus = report },
                    "unavailable" => new() { Unavailable = "gone", ReportImportStatus = report },
                    "unavailableCached" => new() { Unavailable = "gone", FromCache = true },
                    "empty" => new() { ReportImportStatus = report },
                    "null" => null!,
                    _ => throw new InvalidOperationException("p"),
                };
            };
            Assert.Null(InitStickConvex.TryCreate(Tool(), out var problem));
            Assert.Equal(want, problem);
            Assert.Equal(asks, calls);
            Assert.Equal(reports, string.Join(",", reported));
        }
        finally
        {
            // Reset in finally so a failing assertion cannot leak the provider to later tests in
            // the collection.
            InitStickConvex.CloudTokenProvider = null;
        }
    }
}
