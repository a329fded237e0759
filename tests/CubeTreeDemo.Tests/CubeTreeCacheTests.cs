/*
 * Exercises CubeTree's static cache budgets, which all trees share, so the tests run in the
 * NativeGlobals collection and restore the budgets in finally blocks. The triangle cache fills
 * from GetTris, and the drawing budget follows from the total that is set.
 */
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

[Collection("NativeGlobals")]
public class CubeTreeCacheTests
{
    // A unit box at width 1/32 has 6 * 32 * 32 * 2 surface facets: 1.125 MB of triangles.
    [Fact]
    public void TrisCacheKeepsTheTrianglesOnlyWithinTheFiveEighthsOfTheTotal()
    {
        try
        {
            using var tree = CbtrKit.Tree(1.0 / 32);
            CubeTree.CleanCache();
            // A total of 2 leaves no drawing budget, and the 1.125 MB of triangles is not kept.
            CubeTree.TotalCacheMb = 2;
            Assert.Equal(0, CubeTree.DispCacheMb);
            tree.GetTris();
            Assert.Equal(0, CubeTree.TrisCacheMb);
            CubeTree.TotalCacheMb = 4;
            tree.GetTris();
            Assert.Equal((1, 1, 3), (CubeTree.TrisCacheMb, CubeTree.DispCacheMb, CubeTree.TotalCacheMb));
            CubeTree.TotalCacheMb = 1001;
            // 3/8 of 1001 is 375.375, rounded down to 375; the totals of 2 and 4 gave 0 and 1 by
            // the same rule.
            Assert.Equal(375, CubeTree.DispCacheMb);
            CubeTree.TrisCacheMb = 1;
            // Once the budget is lowered to 1, the next GetTris leaves nothing cached.
            tree.GetTris();
            Assert.Equal(0, CubeTree.TrisCacheMb);
        }
        finally { CubeTree.DispCacheMb = 260; CubeTree.TrisCacheMb = 0; }
    }

    [Fact]
    public void CleaningDropsTheTrisCacheButNotForTheDrawingCacheAlone()
    {
        try
        {
            CubeTree.TrisCacheMb = 64;
            using var tree = CbtrKit.Tree(1.0 / 32);
            tree.GetTris();
            tree.GetRgbTrisNativeArray();
            // Cleaning only the drawing cache leaves the triangle entry, which counts as 1 MB.
            tree.CleanDispCachee();
            Assert.Equal(1, CubeTree.TrisCacheMb);
            CubeTree.CleanCache();
            Assert.Equal(0, CubeTree.TrisCacheMb);
            // A change of colour or the end of the tree drops what it kept.
            tree.GetTris();
            tree.RebuildAttach(null);
            Assert.Equal(0, CubeTree.TrisCacheMb);
            tree.GetTris();
            tree.Dispose();
            Assert.Equal(0, CubeTree.TrisCacheMb);
            // Cleaning the drawing cache of a disposed tree must not throw.
            tree.CleanDispCachee();
        }
        finally { CubeTree.TrisCacheMb = 0; }
    }
}
