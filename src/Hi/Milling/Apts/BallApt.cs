/*
 * Describes a ball-end cutter by diameter and flute height, and supports XML load and save under
 * its XName, copying, and a short text summary. Reg adds a constructor-from-XML to a factory, and
 * geometry work such as bounding boxes goes through the GeneralApt built by GetGeneralApt.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using SyraVo;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;

namespace Hi.Milling.Apts
{
    [DisplayName("APT-Ball")]
    public class BallApt : IAptBased, IGetGeneralApt, IAbstractNote, IGetDiameter, IGetFluteHeight, IExpandToBox3d, IMakeXmlSource, IDuplicate, IToXElement
    {
        private double diameter_mm;
        private double fluteHeight_mm;

        public static void Reg(XFactory factory = null)
        {
            // A null factory means the shared XFactory.Default.
            if (factory == null) factory = XFactory.Default;
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new BallApt(src));
        }
        public static string XName
        {
            get
            {
                return Resources.Strings.GetText153();
            }
        }

        public BallApt(XElement src)
        {
            // Both child elements must be present, since a missing one makes .Value throw. The
            // names match those ToXElement writes, so a saved tool reads back.
            this.Diameter_mm = XmlConvert.ToDouble(src.Element(Resources.Strings.GetText154()).Value);
            this.FluteHeight_mm = XmlConvert.ToDouble(src.Element(Resources.Strings.GetText155()).Value);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return ToXElement();
        }

        public XElement ToXElement()
        {
            return new XElement(XName
                , new XElement(Resources.Strings.GetText154(), Diameter_mm)
                , new XElement(Resources.Strings.GetText155(), FluteHeight_mm)
            );
        }

        /// <summary>
        /// The res arguments are ignored; only the two dimensions are copied.
        /// </summary>
        public object Duplicate(params object[] res)
        {
            return new BallApt()
            {
                Diameter_mm = this.Diameter_mm,
                FluteHeight_mm = this.FluteHeight_mm,
            };
        }

        public BallApt()
        {

        }
        public string AbstractNote
        {
            get
            {
                // Flute height and diameter share one format string.
                return $"{Resources.Strings.GetText156()}{FluteHeight_mm.ToString(Resources.Strings.GetText157())}{Resources.Strings.GetText158()}{Diameter_mm.ToString(Resources.Strings.GetText157())}";
            }
        }

        public double Diameter_mm
        {
            get
            {
                return this.diameter_mm;
            }

            set
            {
                this.diameter_mm = value;
            }
        }

        public double FluteHeight_mm
        {
            get
            {
                return this.fluteHeight_mm;
            }

            set
            {
                this.fluteHeight_mm = value;
            }
        }

        public GeneralApt GetGeneralApt()
        {
            // Passes half the diameter as the second and fourth arguments and 0 as the third, the
            // same pattern BullNoseApt produces when its Rc is half the diameter. For example,
            // diameter 10 gives 10, 5, 0, 5, 0, 0.
            return new GeneralApt(this.Diameter_mm, this.Diameter_mm / 2, 0, this.Diameter_mm / 2, 0,0, this.FluteHeight_mm);
        }

        public void ExpandToBox3d(ref box3d_t dst)
        {
            // Each call builds a fresh GeneralApt, so the box follows the dimensions at call time.
            this.GetGeneralApt().ExpandToBox3d(ref dst);
        }
    }
}
