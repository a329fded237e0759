namespace Hi.Licenses
{
    /// <summary>The licensed features the native core checks.</summary>
    public enum AuthFeature
    {
        RsPrecisionAutosplit = 1,
        ServoWallMillSectioning = 2,
    }
}
