/*
 * Derives a rotational cutter profile in the (z, r) plane from a GeneralApt, with z measured up
 * from the tool bottom. The constructor caches the sines, cosines and tangents of alpha and beta.
 * It also computes point M, where the bottom meets the corner arc, and point N, where the arc
 * meets the side. GetRadius and GetNormal evaluate that profile at a given height. GetZrList
 * samples it into a polyline, which GenStl meshes through Cylindroid and GetZrContour returns
 * directly, while GetHalfDivision picks the arc step count from a polar resolution and falls back
 * to a shared static default.
 */
using SyraVo;
using SyraVo.Resolution;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hi.Milling.Apts
{
    /// <summary>
    /// GeneralAptに対する微分表現．形状解析用．
    /// </summary>
    public class AptDerivative : IExpandToBox3d, IGetZrContour, IGenStl
    {
        /// <summary>
        /// Relative tolerance on the flute height in GetRadius. A z that lands on the top edge
        /// after rounding still gets the side radius rather than 0.
        /// </summary>
        private const double EpsilonUnderfoot_mm = 1e-9;
        // APT     ： ツールの原点から水平方向にどれだけ離れているか
        // EndLocal： ツールの底面より真上に何mm離れた場所
        private readonly GeneralApt _Apt;
        private readonly double _SinAlpha;
        private readonly double _CosAlpha;
        private readonly double _TanAlpha;
        private readonly double _SinBeta;
        private readonly double _CosBeta;
        private readonly double _TanBeta;
        private readonly double _MzEndLocal_mm;
        private readonly double _MrAPT_mm;
        private readonly double _NzEndLocal_mm;
        private readonly double _NrAPT_mm;
        /// <summary>
        /// Height of the corner arc's center, which sits at radius Rr.
        /// </summary>
        private readonly double _SnappedRzEndLocal_mm;
        /// <summary>
        /// 指定のGeneralAptからGeneralAptDerivativeを生成
        /// </summary>
        /// <param name="apt"></param>
        public AptDerivative(GeneralApt apt)
        {
            _Apt = apt;
            _SinAlpha = Math.Sin(apt.Alpha_rad);
            _CosAlpha = Math.Cos(apt.Alpha_rad);
            _TanAlpha = Math.Tan(apt.Alpha_rad);
            _SinBeta = Math.Sin(apt.Beta_rad);
            _CosBeta = Math.Cos(apt.Beta_rad);
            _TanBeta = Math.Tan(apt.Beta_rad);

            if (apt.RefusesGeometry)
            {
                throw new ArgumentOutOfRangeException(Resources.Strings.GetText0(), apt.SelfAgreementNote);
            }

            // Example with Rr = 3, Rc = 2 and alpha = beta = 0: the center height is 0 + 2/1 = 2,
            // so M = (0, 3) and N = (2, 5). That gives a flat bottom out to radius 3, a quarter
            // arc, and a vertical side at radius 5.
            _SnappedRzEndLocal_mm = ((apt.Rr_mm * _TanAlpha) + apt.Rc_mm / _CosAlpha);

            // Without a corner arc, M and N coincide. This also keeps GetNormalAngle's arc branch,
            // which divides by Rc, unreachable.
            if (apt.Rc_mm == 0.0)
            {
                _MrAPT_mm = apt.Rr_mm;
                _MzEndLocal_mm = apt.Rr_mm * _TanAlpha;
                _NrAPT_mm = _MrAPT_mm;
                _NzEndLocal_mm = _MzEndLocal_mm;
            }
            else
            {
                // Measured from the arc center, M lies at angle alpha from straight down and N
                // lies at angle beta below horizontal.
                _MzEndLocal_mm = _SnappedRzEndLocal_mm - apt.Rc_mm * _CosAlpha;
                _MrAPT_mm = apt.Rr_mm + apt.Rc_mm * _SinAlpha;
                _NzEndLocal_mm = _SnappedRzEndLocal_mm - apt.Rc_mm * _SinBeta;
                _NrAPT_mm = apt.Rr_mm + apt.Rc_mm * _CosBeta;
            }

            // Any infinite profile coordinate is rejected, and all four values are put into the
            // message.
            if (double.IsInfinity(_NzEndLocal_mm) || double.IsInfinity(_NrAPT_mm) || double.IsInfinity(_MrAPT_mm) || double.IsInfinity(_MzEndLocal_mm))
            {
                throw new ArgumentOutOfRangeException($"{Resources.Strings.GetText1()}{_MzEndLocal_mm}{Resources.Strings.GetText2()}{_MrAPT_mm}{Resources.Strings.GetText3()}{_NzEndLocal_mm}{Resources.Strings.GetText4()}{_NrAPT_mm}{Resources.Strings.GetText5()}");
            }
        }

        /// <summary>
        /// 元のGeneralApt。
        /// </summary>
        public GeneralApt Apt => _Apt;
        /// <summary>
        /// Sin(alpha)
        /// </summary>
        public double SinAlpha => _SinAlpha;
        /// <summary>
        /// Cos(alpha)
        /// </summary>
        public double CosAlpha => _CosAlpha;
        /// <summary>
        /// Tan(alpha)
        /// </summary>
        public double TanAlpha => _TanAlpha;
        /// <summary>
        /// Sin(beta)
        /// </summary>
        public double SinBeta => _SinBeta;
        /// <summary>
        /// Cos Beta
        /// </summary>
        public double CosBeta => _CosBeta;
        /// <summary>
        /// Tan(Beta)
        /// </summary>
        public double TanBeta => _TanBeta;
        /// <summary>
        /// M_z値(mm)
        /// </summary>
        public double Mz => _MzEndLocal_mm;
        /// <summary>
        /// M_r値(mm)
        /// </summary>
        public double Mr => _MrAPT_mm;
        /// <summary>
        /// N_z値(mm)
        /// </summary>
        public double Nz => _NzEndLocal_mm;
        /// <summary>
        /// N_r値(mm)
        /// </summary>
        public double Nr => _NrAPT_mm;
        /// <summary>
        /// 丸め込んだRz値．
        /// </summary>
        public double SnappedRz_mm => _SnappedRzEndLocal_mm;
        /// <summary>
        /// xy平面上における，中心と外周との距離．
        /// </summary>
        /// <param name="z"></param>
        /// <returns></returns>
        public double GetRadius(double z)
        {
            // With Rr = 3, Rc = 2, alpha = beta = 0 and flute height 10, z = 1 falls on the arc
            // and gives 3 + sqrt(4 − 1) ≈ 4.73. z = 5 falls on the side and gives 5, and any z
            // above the flute height gives 0.
            double rRet;

            if (z == 0)
            {
                if (Apt.Alpha_rad == 0)
                {
                    rRet = this.Mr;
                }
                else
                {
                    rRet = 0;
                }
            }
            else if (z <= this.Mz)
            {

                // A zero tangent makes Mz equal 0, so this branch then sees only negative z and
                // returns 0 instead of dividing by zero.
                if (this.TanAlpha == 0)
                {
                    rRet = 0;
                }
                else
                {
                    rRet = z / this.TanAlpha;
                }
            }
            else if (z <= this.Nz)
            {
                rRet = Math.Sqrt(Apt.Rc_mm * Apt.Rc_mm - (this.SnappedRz_mm - z) * (this.SnappedRz_mm - z)) + Apt.Rr_mm;
            }
            else if (z <= Apt.FluteHeight_mm * (1 + EpsilonUnderfoot_mm))
            {
                rRet = this.Nr + (z - this.Nz) * this.TanBeta;
            }
            else
            {
                rRet = 0;
            }

            return rRet;
        }
        /// <summary>
        /// Angle of the outward normal from straight down. It is alpha on the bottom and pi/2 −
        /// beta on the side; on the arc it is asin of the offset from Rr over Rc, which runs from
        /// alpha at M to pi/2 − beta at N.
        /// </summary>
        private double GetNormalAngle(double z)
        {
            if (z <= this.Mz)
            {
                return Apt.Alpha_rad;
            }
            else if (z <= this.Nz)
            {
                return Math.Asin((this.GetRadius(z) - Apt.Rr_mm) / Apt.Rc_mm);
            }
            {
                return Math.PI / 2 - Apt.Beta_rad;
            }
        }

        /// <summary>
        /// z値, 回転角度(rad)に対する法線方向ベクトルを取得する．
        /// </summary>
        /// <param name="z"></param>
        /// <param name="rad"></param>
        /// <returns></returns>
        public vec3d_t GetNormal(double z, double rad)
        {
            double a = this.GetNormalAngle(z);
            double sinTheta = Math.Sin(a);

            // With alpha = 0 the bottom gives (0, 0, −1); with beta = 0 the side gives (cos rad,
            // sin rad, ≈0).
            return new vec3d_t(sinTheta * Math.Cos(rad), sinTheta * Math.Sin(rad), -Math.Cos(a));
        }
        /// <summary>
        /// Samples the profile from tip to flute height as (z, r) pairs. The arc gets
        /// argSectorParts steps per half turn of arc span, so with alpha = beta = 0 and 8 parts the
        /// quarter arc gets 8 steps of pi/16, adding 7 points between M and N.
        /// </summary>
        private List<PairZr> GetZrList(int argSectorParts = 8)
        {
            var lstRet = new List<PairZr>();

            // A flat bottom starts at (0, Mr); otherwise the tip (0, 0) comes first, then M.
            if (this.Mz == 0)
            {
                lstRet.Add(new PairZr(0, this.Mr));
            }
            else
            {
                lstRet.Add(new PairZr(0, 0));
                lstRet.Add(new PairZr(this.Mz, this.Mr));
            }
            // Rc ＞ 0 の時だけここは通る。
            if (Apt.Rc_mm > 0)
            {
                // Parameter alpha − pi/2 places a point at M and −beta places it at N, so the loop
                // adds only the points between them.
                double astart_rad = Apt.Alpha_rad - Math.PI / 2;
                double aa_rad = -Apt.Beta_rad - astart_rad;
                int AHalfDiv = argSectorParts * (int)Math.Ceiling(aa_rad / Math.PI);

                double da_rad = aa_rad / AHalfDiv;
                double aa1_rad = astart_rad + da_rad;
                for (int ia = 1; ia < AHalfDiv; ia++)
                {
                    double r = Math.Cos(aa1_rad) * Apt.Rc_mm + Apt.Rr_mm;
                    double z = Math.Sin(aa1_rad) * Apt.Rc_mm + this.SnappedRz_mm;
                    lstRet.Add(new PairZr(z, r));
                    aa1_rad += da_rad;
                }

                lstRet.Add(new PairZr(this.Nz, this.Nr));
            }

            lstRet.Add(new PairZr(Apt.FluteHeight_mm, this.Nr + (Apt.FluteHeight_mm - this.Nz) * this.TanBeta));

            return lstRet;
        }
        /// <summary>
        /// Shared by every instance and replaceable through the setter: linear resolution 1, angle
        /// resolution 5 degrees.
        /// </summary>
        private static IPolarResolution2d DefaultPolarResolution2d_=new PolarResolution2d(1,MathUtil.ToRad(5));
        /// <summary>
        /// GenStl関数に渡す場合の解像度が不明の場合に，用いられたもの．
        /// </summary>
        public static IPolarResolution2d DefaultPolarResolution2d { get => DefaultPolarResolution2d_; set => DefaultPolarResolution2d_ = value; }

        /// <summary>
        /// Returns an even arc step count, or 0 when there is no arc. Each step is the smaller of
        /// the angle resolution and the angle at which Rc(1 − cos θ) equals the linear resolution.
        /// With Rc = 2, linear 1 and 5 degrees, acos(0.5) = 60 degrees loses to 5, and a 90 degree
        /// arc gives 90/5/2 = 9, doubled to 18.
        /// </summary>
        private int GetHalfDivision(IPolarResolution2d resolution)
        {
            if(resolution==null)
            {
                resolution = DefaultPolarResolution2d;
            }    
            GeneralApt generalApt = this.Apt?.GetGeneralApt();
            if (generalApt == null)
            {
                return 0;
            }
            else if (generalApt.Rc_mm != 0)
            {
                double aa_rad = Math.PI / 2 - generalApt.Alpha_rad - generalApt.Beta_rad;

                // Rc上の各点において，平面検出のThreshold内か判定したい．
                double dangle = Math.Acos((generalApt.Rc_mm - resolution.LinearResolution_mm) / generalApt.Rc_mm);
                // NaN means the linear resolution exceeds twice Rc; setting infinity lets the
                // angle resolution decide alone.
                if (double.IsNaN(dangle))
                {
                    dangle = double.PositiveInfinity;
                }

                double delMax_rad = Math.Min(dangle, resolution.AngleResolution_rad);
                return (int)Math.Ceiling(aa_rad/ delMax_rad / 2) * 2;
            }
            else
            {
                return 0;
            }

        }


        /// <summary>
        /// The count from GetHalfDivision sets the arc sampling of the contour that Cylindroid
        /// meshes, and the resolution is passed on as given.
        /// </summary>
        public Stl GenStl(IPolarResolution2d resolution)
        {
            return new Cylindroid(GetZrList(GetHalfDivision(resolution)).ToArray()).GenStl(resolution);
        }


        /// <summary>
        /// The radius at the flute height sets the x and y extent, and z runs from the bottom at 0
        /// up to the flute height.
        /// </summary>
        public void ExpandToBox3d(ref box3d_t dst)
        {
            double r = GetRadius(Apt.FluteHeight_mm);
            dst = dst.Expanded(new vec3d_t(-r, -r, 0));
            dst = dst.Expanded(new vec3d_t(r, r, Apt.FluteHeight_mm));
        }

        /// <summary>
        /// A resolution of pi/16 gives 16, which GetZrList then scales by the arc span.
        /// </summary>
        public IList<PairZr> GetZrContour(double latitudeAngleResolution_rad)
        {
            // 微妙な差なので，正n角形の半分とする．
            int AHalfDiv = (int)Math.Round(Math.PI / latitudeAngleResolution_rad);
            return GetZrList(AHalfDiv);
        }
    }
}
