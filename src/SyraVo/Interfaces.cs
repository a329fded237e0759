namespace SyraVo
{
    public interface IExpandToBox3d
    {
        /// <summary>Expands <paramref name="dst"/> to cover this object.</summary>
        void ExpandToBox3d(ref box3d_t dst);
    }

    public interface IGetStl
    {
        Stl GetStl();
    }

    public interface IGenStl
    {
        /// <summary>Generates a mesh; a null resolution means the implementer's default.</summary>
        Stl GenStl(Resolution.IPolarResolution2d resolution);
    }

    public interface IGetZrContour
    {
        IList<PairZr> GetZrContour(double latitudeAngleResolution_rad);
    }

    public interface IGetDiameter
    {
        double Diameter_mm { get; }
    }

    public interface IGetFluteHeight
    {
        double FluteHeight_mm { get; }
    }
}
