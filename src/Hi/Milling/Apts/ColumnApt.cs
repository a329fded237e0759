/*
 * Describes a column cutter by diameter, an optional corner radius and flute height, and supports
 * XML load and save, copying, and a text summary. For equal values it passes the same GeneralApt
 * arguments as BullNoseApt. It differs in its XML name and summary prefix, and it leaves the
 * radius out of the summary when the radius is 0.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using SyraVo;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;

namespace Hi.Milling.Apts
{
    [DisplayName("APT-Column")]
    public class ColumnApt : IAptBased, IGetGeneralApt, IAbstractNote, IGetDiameter, IGetFluteHeight, IExpandToBox3d, IMakeXmlSource, IDuplicate, IAptRc, IToXElement
    {
        private double diameter_mm;
        private double rc_mm;
        private double fluteHeight_mm;

        public static void Reg(XFactory factory = null)
        {
            if (factory == null) factory = XFactory.Default;
            // Only the source element reaches the XML constructor.
            factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, res) => new ColumnApt(src));
        }
        public static string XName
        {
            get
            {
                return Resources.Strings.GetText165();
            }
        }

        public ColumnApt(XElement src)
        {
            // Diameter and flute height must be present, since a missing element makes .Value
            // throw. The radius may come from either name, with the first winning, and it stays 0
            // if both are absent.
            this.Diameter_mm = XmlConvert.ToDouble(src.Element(Resources.Strings.GetText154()).Value);
            if (src.Element(Resources.Strings.GetText160()) != null)
            {
                this.Rc_mm = XmlConvert.ToDouble(src.Element(Resources.Strings.GetText160()).Value);
            }
            else if (src.Element(Resources.Strings.GetText161()) != null)
            {
                this.Rc_mm = XmlConvert.ToDouble(src.Element(Resources.Strings.GetText161()).Value);
            }

            this.FluteHeight_mm = XmlConvert.ToDouble(src.Element(Resources.Strings.GetText155()).Value);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return ToXElement();
        }

        public XElement ToXElement()
        {
            // Rc is always written under the first name, even when it is 0, so a file read through
            // the second name is saved back under the first.
            return new XElement(XName
                , new XElement(Resources.Strings.GetText154(), Diameter_mm)
                , new XElement(Resources.Strings.GetText160(), Rc_mm)
                , new XElement(Resources.Strings.GetText155(), FluteHeight_mm)
            );
        }

        public object Duplicate(params object[] res)
        {
            // Copies the three dimensions; res is not used.
            return new ColumnApt()
            {
                Diameter_mm = this.Diameter_mm,
                Rc_mm = this.Rc_mm,
                FluteHeight_mm = this.FluteHeight_mm,
            };
        }

        public ColumnApt()
        {

        }
        public string AbstractNote
        {
            get
            {
                string ret = $"{Resources.Strings.GetText166()}{FluteHeight_mm.ToString(Resources.Strings.GetText157())}{Resources.Strings.GetText158()}{Diameter_mm.ToString(Resources.Strings.GetText157())}";
                // A radius of exactly 0 leaves the radius part out, so a plain column reads as
                // height and diameter only.
                if (Rc_mm == 0)
                {
                    return ret;
                }
                return $"{ret}{Resources.Strings.GetText163()}{Rc_mm.ToString(Resources.Strings.GetText164())}";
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

        public double Rc_mm
        {
            get
            {
                return this.rc_mm;
            }

            set
            {
                this.rc_mm = value;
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
            // With Rc = 0 the third argument is the full half diameter, so diameter 8 gives 8, 0,
            // 4, 0, 0, 0 and the flute height.
            return new GeneralApt(this.Diameter_mm, this.Rc_mm, this.Diameter_mm / 2 - this.Rc_mm, this.Rc_mm, 0,0, this.FluteHeight_mm);
        }

        public void ExpandToBox3d(ref box3d_t dst)
        {
            // Delegates to a GeneralApt built fresh from the current values.
            this.GetGeneralApt().ExpandToBox3d(ref dst);
        }
    }
}
