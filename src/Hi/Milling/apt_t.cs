/*
 * Holds seven plain double fields for a milling tool profile: diameter, three radii, two angles
 * and flute height. The default constructor zeroes all seven, and the other copies them from a
 * general description taken from the source.
 */
namespace Hi.Milling
{
    namespace Apts
    {
        public struct apt_t
        {
            public double Diameter;
            public double CornerRadius;
            public double RadialRadius;
            public double AxialRadius;
            public double alpha;
            public double beta;
            public double FluteHeight;
            /// <summary>
            /// Default
            /// </summary>
            public apt_t()
            {
                this.CornerRadius = this.RadialRadius = this.AxialRadius = this.alpha = this.beta = this.Diameter = this.FluteHeight = 0;
            }

            /// <summary>
            /// GetGeneralApt is called once, and each of its seven values is copied unchanged into
            /// the matching field, so no unit conversion happens here.
            /// </summary>
            public apt_t(Hi.Milling.Apts.IGetGeneralApt src)
            {
                var a = src.GetGeneralApt();
                this.Diameter = a.Diameter_mm;
                this.CornerRadius = a.Rc_mm;
                this.RadialRadius = a.Rr_mm;
                this.AxialRadius = a.Rz_mm;
                this.alpha = a.Alpha_rad;
                this.beta = a.Beta_rad;
                this.FluteHeight = a.FluteHeight_mm;
            }
        }
    }
}
