/*
 * Enumerates three outcomes, Missing, NotCubeTree and CubeTree, numbered zero to two.
 */
namespace SyveVan
{
    public enum CubeTreeFileHeadCheck
    {
        Missing = 0,
        NotCubeTree = 1,
        CubeTree = 2,
    }
}
