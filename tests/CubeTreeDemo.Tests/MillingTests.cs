/*
 * Tests the milling tool shapes and their general form. Each shape writes itself to XML and reads
 * back through XFactory. Each converts to a GeneralApt that agrees with apt_t. The GeneralApt
 * self-agreement check yields a note and a refusal for each broken rule. Every setter drops the
 * cached check and AptDerivative. The derivative gives radius and normal along the profile, which
 * the Z-R contour and the generated mesh must follow. A refused tool yields no derivative, mesh,
 * contour or box growth.
 */
using Hi.Common.XmlUtils;
using Hi.Milling.Apts;
using SyraVo;
using SyraVo.Resolution;
using Xunit;

namespace CubeTreeDemo.Tests;

public class MillingTests
{
    /// <summary>
    /// GeneralApt's constructor takes radians, while the fixtures are written in degrees.
    /// </summary>
    static double Rad(double deg) => MathUtil.ToRad(deg);

    static IAptBased Make(string kind) => kind switch
    {
        "General" => new GeneralApt(12, 1, 5, 1.5, Rad(10), Rad(5), 20),
        "ExactColumn" => new ExactColumnApt { Diameter_mm = 8, FluteHeight_mm = 20 },
        "Column" => new ColumnApt { Diameter_mm = 10, Rc_mm = 1, FluteHeight_mm = 25 },
        "Ball" => new BallApt { Diameter_mm = 6, FluteHeight_mm = 15 },
        "BullNose" => new BullNoseApt { Diameter_mm = 10, Rc_mm = 2, FluteHeight_mm = 20 },
        "Cone" => new ConeApt { Diameter_mm = 10, Alpha_deg = 45, FluteHeight_mm = 20 },
        "Taper" => new TaperApt { Diameter_mm = 10, Rz_mm = 2.8867513459481287, Alpha_deg = 30, Beta_deg = 5, FluteHeight_mm = 30 },
        _ => throw new ArgumentException(kind),
    };

    /// <summary>
    /// Takes angles in degrees and passes them on in radians, in constructor order: d, rc, rr, rz,
    /// alpha, beta, h.
    /// </summary>
    static GeneralApt Apt(double d, double rc, double rr, double rz, double aDeg, double bDeg, double h) =>
        new(d, rc, rr, rz, Rad(aDeg), Rad(bDeg), h);
    /// <summary>
    /// Fixture tools, all with flute height 20 and all passing the agreement check. Any other key
    /// gives the general tool.
    /// </summary>
    static GeneralApt G(string k) => k switch
    {
        "ball" => Apt(10, 5, 0, 5, 0, 0, 20),
        "bull" => Apt(10, 2, 3, 2, 0, 0, 20),
        "cone" => Apt(10, 0, 5, 5, 45, 0, 20),
        "taper" => Apt(10, 0, 5, 0, 0, 10, 20),
        _ => Apt(7.858635489048232, 1, 3, 1.5444075540111402, 10, 5, 20), // agreeing, all four radii/angles set
    };
    /// <summary>
    /// Both overloads flatten in the same order, so a GeneralApt and an apt_t compare element by
    /// element.
    /// </summary>
    static double[] F(GeneralApt g) => new[] { g.Diameter_mm, g.Rc_mm, g.Rr_mm, g.Rz_mm, g.Alpha_rad, g.Beta_rad, g.FluteHeight_mm };
    static double[] F(apt_t t) => new[] { t.Diameter, t.CornerRadius, t.RadialRadius, t.AxialRadius, t.alpha, t.beta, t.FluteHeight };

    [Theory]
    [InlineData("General")]
    [InlineData("ExactColumn")]
    [InlineData("Column")]
    [InlineData("Ball")]
    [InlineData("BullNose")]
    [InlineData("Cone")]
    [InlineData("Taper")]
    public void EachShapeReadsBackFromItsXmlThroughTheFactory(string kind)
    {
        // Registration runs first; the generator is then looked up by the local name of the XML
        // root.
        GeneralApt.Reg();
        var tool = Make(kind);
        var xml = tool.MakeXmlSource("/base", "tool.xml", false);
        var back = XFactory.Default.Generators[xml.Name.LocalName](xml, "/base", "tool.xml", null);
        Assert.IsType(tool.GetType(), back);
        // The read-back tool must be the same type and give the same flattened apt_t within 1e-12.
        Near(F(new apt_t(tool)), F(new apt_t((IAptBased)back)), 1e-12);
    }

    [Theory]
    [InlineData("ExactColumn", 8, 0, 4, 0, 0, 0, 20)]
    [InlineData("Column", 10, 1, 4, 1, 0, 0, 25)]
    [InlineData("Ball", 6, 3, 0, 3, 0, 0, 15)]
    [InlineData("BullNose", 10, 2, 3, 2, 0, 0, 20)]
    [InlineData("Cone", 10, 0, 5, 5, 45, 0, 20)]
    [InlineData("Taper", 10, 0, 5, 2.8867513459481287, 30, 5, 30)]
    public void EachShapeGivesAnAgreeingGeneralFormThatAptTCopies(string kind, double d, double rc, double rr, double rz, double aDeg, double bDeg, double h)
    {
        var tool = Make(kind);
        var g = tool.GetGeneralApt();
        // Each shape fills the general form. For example, ExactColumn diameter 8 gives rr 4 with
        // rc and rz 0, and BullNose 10 with rc 2 gives rr 3 and rz 2.
        Near(new[] { d, rc, rr, rz, Rad(aDeg), Rad(bDeg), h }, F(g), 1e-12);
        // apt_t must copy the general form exactly, not just within tolerance.
        Assert.Equal(F(g), F(new apt_t(tool)));
        Assert.False(g.RefusesGeometry, g.SelfAgreementNote);
    }

    // The notes are built from hidden strings: each key stands for its text; GetText5 joins, GetText75 closes.
    [Theory]
    [InlineData(12, 1, 5, 1, 0, 0, null)]
    [InlineData(7.858635489048232, 1, 3, 1.5444075540111402, 10, 5, null)]
    [InlineData(10.0019, 0, 5, 0.0009, 0, 0, null)]                // within the tolerance
    [InlineData(10, 0, 5, 0, 0, -10, null)]                        // beta has no lower bound
    [InlineData(10, 0, 5, 0, -1, 0, "GetText190GetText75")]
    [InlineData(10, 0, 5, 0, double.NaN, 0, "GetText190GetText75")]
    [InlineData(10, 0, 5, 0, 0, 90, "GetText191GetText75")]
    [InlineData(10, -1, 5, 0, -5, 0, "GetText190GetText5GetText192GetText75")]
    [InlineData(10, 0, -5, 0, 0, 0, "GetText193GetText75")]
    [InlineData(10, 0, 5, 1, 0, 0, "GetText194GetText75")]
    [InlineData(12, 0, 5, 0, 0, 0, "GetText196GetText75")]
    [InlineData(10, 0, 5, 8.660254037844386, 60, 45, "GetText195GetText75")]
    [InlineData(10, 2, 3, 3, 0, 0, "GetText197GetText75")]
    [InlineData(11, 2, 3, 2, 0, 0, "GetText198GetText75")]
    [InlineData(10, 2, 3, 2, 60, 45, "GetText197GetText5GetText195GetText75")]
    public void AgreementCheckRefusesWithTheNotesOfEachFailedRule(double d, double rc, double rr, double rz, double aDeg, double bDeg, string? note)
    {
        var g = Apt(d, rc, rr, rz, aDeg, bDeg, 20);
        Assert.Equal(note, g.SelfAgreementNote);
        // RefusesGeometry is true exactly when a note exists.
        Assert.Equal(note != null, g.RefusesGeometry);
    }

    [Theory]
    [InlineData("Diameter", 11, 10, true)]
    [InlineData("Rc", -1, 2, true)]
    [InlineData("Rr", 4, 3, true)]
    [InlineData("Rz", 3, 2, true)]
    [InlineData("Alpha", 10, 0, true)]
    [InlineData("Beta", 10, 0, true)]
    [InlineData("FluteHeight", 30, 20, false)]
    public void EverySetterClearsTheCachedCheckAndDerivative(string param, double bad, double good, bool refusesWhenBad)
    {
        // Starts from the agreeing bull tool: d 10, rc 2, rr 3, rz 2.
        var g = G("bull");
        Action<double> set = param switch
        {
            "Diameter" => v => g.Diameter_mm = v,
            "Rc" => v => g.Rc_mm = v,
            "Rr" => v => g.Rr_mm = v,
            "Rz" => v => g.Rz_mm = v,
            "Alpha" => v => g.Alpha_deg = v,
            "Beta" => v => g.Beta_deg = v,
            _ => v => g.FluteHeight_mm = v,
        };
        var before = g.AptDerivative;
        Assert.False(g.RefusesGeometry);
        set(bad);
        var whileBad = g.AptDerivative;
        Assert.Equal((refusesWhenBad, refusesWhenBad, refusesWhenBad), (g.RefusesGeometry, g.SelfAgreementNote != null, whileBad == null));
        Assert.NotSame(before, whileBad);
        set(good);
        Assert.Equal((false, null), (g.RefusesGeometry, g.SelfAgreementNote));
        Assert.NotNull(g.AptDerivative);
        Assert.NotSame(before, g.AptDerivative);
    }

    // The ball is the documented quarter arc (Rc 5 about z 5); NaN: no normal checked.
    [Theory]
    [InlineData("ball", 0, 0, 0, 0, 0, -1)]
    [InlineData("ball", 2.5, 4.330127018922194, 0, double.NaN, double.NaN, double.NaN)]
    [InlineData("ball", 5, 5, 0, 1, 0, 0)]
    [InlineData("ball", 21, 0, 0, double.NaN, double.NaN, double.NaN)]
    [InlineData("cone", 0, 0, 0, double.NaN, double.NaN, double.NaN)]
    [InlineData("cone", 2, 2, Math.PI / 2, 0, 0.7071067811865476, -0.7071067811865476)]
    [InlineData("taper", 10, 6.76326980708465, 0, 0.984807753012208, 0, -0.17364817766693041)]
    public void DerivativeGivesRadiusAndNormalAlongTheProfile(string tool, double z, double r, double azimuth, double nx, double ny, double nz)
    {
        var dv = G(tool).AptDerivative!;
        // The ball profile is r = sqrt(25 - (5 - z)^2). At z 2.5 that gives sqrt(18.75) ≈ 4.3301,
        // and at z 21, above the flute height, the radius is 0.
        Assert.Equal(r, dv.GetRadius(z), 12);
        if (double.IsNaN(nx)) return;
        // The normal points straight down at the ball tip (z 0) and radially out at z 5. On the 45
        // degree cone at azimuth pi/2 it is (0, 0.7071, -0.7071).
        var n = dv.GetNormal(z, azimuth);
        Near(new[] { nx, ny, nz }, new[] { n.x, n.y, n.z }, 1e-12);
    }

    [Theory]
    [InlineData("ball", 10)]
    [InlineData("cone", 3)]
    [InlineData("general", 11)]
    public void ZrContourRunsUpTheProfileOnTheRadius(string tool, int count)
    {
        var g = G(tool);
        var zr = g.GetZrContour(Math.PI / 8)!;
        // The point count depends on the tool and the argument: 10 for the ball, 3 for the cone,
        // 11 for the general tool at pi/8.
        Assert.Equal(count, zr.Count);
        Assert.Equal(0, zr[0].Z);
        Assert.Equal(20, zr[^1].Z);
        for (int i = 0; i < zr.Count; i++)
        {
            // Each point sits on the derivative's radius to 9 decimals, with z rising strictly
            // from 0 to the flute height 20.
            Assert.Equal(g.AptDerivative!.GetRadius(zr[i].Z), zr[i].R, 9);
            if (i > 0) Assert.True(zr[i].Z > zr[i - 1].Z);
        }
    }

    [Theory]
    [InlineData("ball", true)]
    [InlineData("bull", false)]
    [InlineData("cone", false)]
    [InlineData("taper", false)]
    [InlineData("general", true)]
    public void GenStlGivesAClosedOutwardMeshFillingTheToolBox(string tool, bool defaultResolution)
    {
        var g = G(tool);
        // The bull, cone and taper use an explicit 0.5 by 10 degree resolution, and the others use
        // the default from a null resolution.
        var stl = g.GenStl(defaultResolution ? null : new PolarResolution2d(0.5, Rad(10)))!;
        // Edges are keyed by exact vertex coordinates, so neighbouring facets must share
        // bit-identical vertices for the count to pair up.
        var edges = new Dictionary<((double, double, double), (double, double, double)), int>();
        double volume = 0;
        foreach (var t in stl.Tris)
        {
            // A facet whose normal has length 0.5 or less is counted as degenerate.
            Assert.True(t.Normal.Norm > 0.5, "degenerate facet");
            foreach (var e in new[] { (K(t.P0), K(t.P1)), (K(t.P1), K(t.P2)), (K(t.P2), K(t.P0)) })
                edges[e] = edges.GetValueOrDefault(e) + 1;
            var c = vec3d_t.Cross(t.P1, t.P2);
            // P0 · (P1 × P2) is six times the signed volume of the tetrahedron with the origin.
            // Summed over a closed mesh wound outward it is positive.
            volume += t.P0.x * c.x + t.P0.y * c.y + t.P0.z * c.z;
        }
        // Closed and consistently wound: each directed edge once, its reverse once.
        Assert.All(edges, e => Assert.Equal((1, 1), (e.Value, edges.GetValueOrDefault((e.Key.Item2, e.Key.Item1)))));
        Assert.True(volume > 0);
        var toolBox = box3d_t.ReversedPoleBox;
        // Starting from the reversed box, which holds nothing, the derivative's box must be ±r
        // across and 0 to 20 high, with r the radius at z 20.
        g.AptDerivative!.ExpandToBox3d(ref toolBox);
        double r = g.AptDerivative.GetRadius(20);
        Assert.Equal(new box3d_t(-r, -r, 0, r, r, 20), toolBox);
        // The mesh's own bounds must match that box within 1e-9.
        var box = box3d_t.ReversedPoleBox.Expanded(stl.Tris.SelectMany(t => new[] { t.P0, t.P1, t.P2 }));
        Near(new[] { -r, -r, 0, r, r, 20 }, new[] { box.Min.x, box.Min.y, box.Min.z, box.Max.x, box.Max.y, box.Max.z }, 1e-9);
    }

    static (double, double, double) K(vec3d_t p) => (p.x, p.y, p.z);

    /// <summary>
    /// Absolute tolerance per element; the failing index and both values go into the message.
    /// </summary>
    internal static void Near(double[] expected, double[] actual, double tol)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (int i = 0; i < expected.Length; i++)
            Assert.True(Math.Abs(expected[i] - actual[i]) <= tol, $"[{i}]: expected {expected[i]}, got {actual[i]}");
    }

    [Fact]
    public void RefusedToolHasNoGeometryAndItsDerivativeCannotBeBuilt()
    {
        // The agreement check refuses diameter 11 with rc 2 and rr 3.
        var g = Apt(11, 2, 3, 2, 0, 10, 20);
        Assert.True(g.RefusesGeometry);
        Assert.Null(g.AptDerivative);
        Assert.Null(g.GenStl(null));
        Assert.Null(g.GetZrContour(0.1));
        var box = box3d_t.UnitBox;
        g.ExpandToBox3d(ref box);
        // ExpandToBox3d on a refused tool leaves the box unchanged.
        Assert.Equal(box3d_t.UnitBox, box);
        // The derivative constructor rejects a refused tool instead of building one.
        Assert.Throws<ArgumentOutOfRangeException>(() => new AptDerivative(g));
    }
}
