using SyraVo;
using SyveVan;
using Xunit;

namespace CubeTreeDemo.Tests;

public class WireCubeTests
{
    static readonly box3d_t Box = new(1, 2, 3, 4, 6, 11);

    // Edge 6 (0b0110): dir 1 (y); bit 1 sets the axis after the next, (1 + 2) % 3 = x, so corners 1 and 3,
    // as WireCube's own rule, its Display labels and the native stand-in have it. (WireCube.cs's worked
    // example says corners 4 and 6; that example contradicts the rule stated beside it.)
    [Fact]
    public void TwelveEdgesAreTheBoxEdgesEachAlongItsDirAndIndexInverts()
    {
        Assert.Equal(1, WireCube.GetDir(6));
        Assert.Equal((1, 3), (WireCube.GetCorner(6, false), WireCube.GetCorner(6, true)));
        Assert.Equal(new vec3d_t(4, 2, 11), WireCube.GetCornerVertex(Box, 5));
        var s6 = WireCube.GetEdgeSegment3d(Box, 6);
        Assert.Equal((new vec3d_t(4, 2, 3), new vec3d_t(4, 6, 3)), (s6.P0, s6.P1));
        var pairs = new HashSet<(int, int)>();
        for (int e = 0; e < 12; e++)
        {
            int dir = WireCube.GetDir(e), head = WireCube.GetCorner(e, false), tail = WireCube.GetCorner(e, true);
            Assert.Equal(1 << dir, tail - head);
            Assert.True(pairs.Add((head, tail)));
            Assert.Equal(e, WireCube.GetEdgeIndex(dir, e & 1, (e >> 1) & 1));
            var s = WireCube.GetEdgeSegment3d(Box, e);
            Assert.Equal(WireCube.GetCornerVertex(Box, head), s.P0);
            var d = s.P1 - s.P0;
            for (int axis = 0; axis < 3; axis++)
                Assert.Equal(axis == dir ? Box.Max[axis] - Box.Min[axis] : 0, d[axis]);
        }
    }
}
