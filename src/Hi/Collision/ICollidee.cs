namespace Hi.Collision
{
    /// <summary>A shape the native collision detection takes: a TriTree, a CubeTree or a CylindroidCollidee.</summary>
    public interface ICollidee
    {
    }
}
