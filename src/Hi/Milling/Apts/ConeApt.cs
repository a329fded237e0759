/*
 * Describes a tool by a diameter, an angle Alpha and a flute height. It can write itself to XML
 * and be rebuilt from that XML, and it can reduce itself to a GeneralApt for geometry work such as
 * bounding boxes. Reg adds a generator under XName, so a factory can rebuild instances from
 * elements that ToXElement writes. The angle is stored only in radians, while the XML uses degrees
 * through Alpha_deg.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using SyraVo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;

namespace Hi.Milling.Apts
{
    [DisplayName("APT-Cone")]
    public class ConeApt : IAptBased, IAptAlpha
    {
        /// <summary>
        /// A null factory falls back to XFactory.Default; the generator uses only the source
        /// element and ignores its other arguments.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory = factory ?? XFactory.Default;
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new ConeApt(src));
        }

        public static string XName => $"{nameof(ConeApt)}_m";

        /// <summary>
        /// All three child elements must be present: XElement.Element returns null for a missing
        /// name, so reading Value then throws. XmlConvert parsing matches the culture-invariant
        /// form that ToXElement writes.
        /// </summary>
        public ConeApt(XElement src)
        {
            Diameter_mm = XmlConvert.ToDouble(src.Element(nameof(Diameter_mm)).Value);
            Alpha_deg = XmlConvert.ToDouble(src.Element(nameof(Alpha_deg)).Value);
            FluteHeight_mm = XmlConvert.ToDouble(src.Element(nameof(FluteHeight_mm)).Value);
        }

        /// <inheritdoc/>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // The directory, file and exhibition arguments are ignored; the result equals
            // ToXElement.
            return ToXElement();
        }

        /// <inheritdoc/>
        public XElement ToXElement()
        {
            return new XElement(
                 XName
               , new XElement(nameof(Diameter_mm), Diameter_mm)
               , new XElement(nameof(Alpha_deg), Alpha_deg)
               , new XElement(nameof(FluteHeight_mm), FluteHeight_mm)
                );
        }

        /// <inheritdoc/>
        public object Duplicate(params object[] res)
        {
            // The angle is copied through Alpha_rad, so the copy keeps the exact stored value with
            // no degree-radian round trip.
            return new ConeApt
            {
                Diameter_mm = Diameter_mm
            ,
                Alpha_rad = Alpha_rad
            ,
                FluteHeight_mm = FluteHeight_mm
            };
        }

        public ConeApt()
        {
        }

        public string AbstractNote
            => $"’·‚³{FluteHeight_mm.ToString("f3")} ” {Diameter_mm.ToString("f3")} ”¼ŠpA’PˆÊmmAdeg{Alpha_deg.ToString("f3")}";

        double diameter_mm;
        public double Diameter_mm
        {
            get => diameter_mm;
            set
            {
                diameter_mm = value;
            }
        }

        /// <summary>
        /// This is the only storage for the angle; Alpha_deg converts on every read and write.
        /// </summary>
        double alpha_rad;
        public double Alpha_rad
        {
            get => alpha_rad;
            set
            {
                alpha_rad = value;
            }
        }
        public double Alpha_deg
        {
            get => MathUtil.ToDeg(Alpha_rad);
            set => Alpha_rad = MathUtil.ToRad(value);
        }

        double fluteHeight_mm;
        public double FluteHeight_mm
        {
            get => fluteHeight_mm;
            set
            {
                fluteHeight_mm = value;
            }
        }

        /// <inheritdoc/>
        public GeneralApt GetGeneralApt()
        {
            // r is the radius and a is r times tan(Alpha). For example, diameter 10 and Alpha 30
            // degrees give r = 5 and a ≈ 2.887; GeneralApt receives these with zeros in the
            // remaining slots except flute height.
            var r = Diameter_mm / 2;
            var a = r * Math.Tan(Alpha_rad);
            return new GeneralApt(Diameter_mm, 0, r, a, Alpha_rad, 0, FluteHeight_mm);
        }

        /// <inheritdoc/>
        public void ExpandToBox3d(ref box3d_t dst)
            => GetGeneralApt().ExpandToBox3d(ref dst);
    }

}
