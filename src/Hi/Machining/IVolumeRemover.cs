namespace Hi.Machining
{
    /// <summary>A shape that removes volume from a workpiece.</summary>
    public interface IVolumeRemover
    {
    }
}

namespace Hi.Execution
{
}
