/*
 * Declares the contracts for Apt-based objects. IAptBased gathers general-Apt access, notes,
 * dimensions, box expansion, XML source and duplication, and exposes settable diameter and flute
 * height.
 */
using Hi.Collision;
using Hi.Common.XmlUtils;
using SyraVo;
using System.Diagnostics.CodeAnalysis;

namespace Hi.Milling.Apts
{
    public interface IAptBased : IGetGeneralApt, Common.IAbstractNote
        , IGetDiameter, IGetFluteHeight
        , IExpandToBox3d
        , IMakeXmlSource, Common.IDuplicate
    {
        double Diameter_mm { get; set; }
        double FluteHeight_mm { get; set; }
    }

    public interface IGetApt
    {
        IAptBased Apt { get; }
    }

    public interface IGetGeneralApt
    {
        GeneralApt GetGeneralApt();
    }

    /// <summary>
    /// Rc, Rr and Rz each sit in their own single-property interface, so a type can implement any
    /// subset of them.
    /// </summary>
    public interface IAptRc
    {
        public double Rc_mm { get; set; }
    }
    public interface IAptRr
    {
        public double Rr_mm { get; set; }
    }
    public interface IAptRz
    {
        public double Rz_mm { get; set; }
    }
}
