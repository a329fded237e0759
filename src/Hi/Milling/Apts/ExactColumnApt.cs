/*
 * Describes a tool by diameter and flute height only. It can write itself to XML under XName and
 * be rebuilt from it, and it maps to a GeneralApt for geometry work such as bounding boxes. Reg
 * adds a generator to a factory, so elements that ToXElement produces can be turned back into
 * instances through the XElement constructor.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using SyraVo;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace Hi.Milling.Apts
{
    public class ExactColumnApt : IAptBased
    {
        /// <summary>
        /// A null factory falls back to XFactory.Default; the generator uses only the source
        /// element.
        /// </summary>
        public static void Reg(XFactory factory = null)
        {
            factory = factory ?? XFactory.Default;
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new ExactColumnApt(src));
        }

        public static string XName => $"{nameof(ExactColumnApt)}_m";

        /// <summary>
        /// Both child elements must exist, because Element returns null for a missing name and
        /// reading Value then throws. XmlConvert parsing matches the invariant form that ToXElement
        /// writes.
        /// </summary>
        public ExactColumnApt(XElement src)
        {
            Diameter_mm = XmlConvert.ToDouble(src.Element(nameof(Diameter_mm)).Value);
            FluteHeight_mm = XmlConvert.ToDouble(src.Element(nameof(FluteHeight_mm)).Value);
        }

        /// <inheritdoc/>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // The arguments are ignored; the result is the same element as ToXElement.
            return ToXElement();
        }

        /// <inheritdoc/>
        public XElement ToXElement()
        {
            return new XElement(
                 XName
               , new XElement(nameof(Diameter_mm), Diameter_mm)
               , new XElement(nameof(FluteHeight_mm), FluteHeight_mm)
                );
        }

        /// <inheritdoc/>
        public object Duplicate(params object[] res)
        {
            // Only the two properties make up the state, so copying them gives a full independent
            // copy.
            return new ExactColumnApt
            {
                Diameter_mm = Diameter_mm
            ,
                FluteHeight_mm = FluteHeight_mm
            };
        }

        public ExactColumnApt()
        {
        }

        public string AbstractNote
            => $"’·‚³{FluteHeight_mm.ToString("f3")} ” {Diameter_mm.ToString("f3")}";

        double diameter_mm;
        public double Diameter_mm
        {
            get => diameter_mm;
            set
            {
                diameter_mm = value;
            }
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
            // The diameter and half of it are passed, with zero in every other slot except flute
            // height. For example, diameter 8 gives a radius of 4. ExpandToBox3d builds this shape
            // fresh on each call, so it reflects the current values.
            return new GeneralApt(Diameter_mm, 0, Diameter_mm / 2, 0, 0, 0, FluteHeight_mm);
        }

        /// <inheritdoc/>
        public void ExpandToBox3d(ref box3d_t dst)
            => GetGeneralApt().ExpandToBox3d(ref dst);
    }

}
