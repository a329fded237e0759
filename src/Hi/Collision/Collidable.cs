/*
 * Small access interfaces: an ICollidable yields an ICollidee, and IGetTriTree combines both
 * contracts with TriTree access.
 */
using Hi.Machining;
namespace Hi.Collision
{
    public interface ICollidable
    {
        ICollidee GetCollidee();
    }
    public interface IGetCollidable
    {
        ICollidable GetCollidable();
    }

    public interface IGetTriTree : ICollidable, IGetCollidable
    {
        TriTree GetTriTree();
    }
}
