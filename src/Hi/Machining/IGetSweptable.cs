/*
 * Lets a volume remover supply a Sweptable built for a given fraction tolerance.
 */
using Hi.Collision;
using Hi.Execution;
using SyraVo;
using System.Runtime.Intrinsics;

namespace Hi.Machining
{
    public interface IGetSweptable : IVolumeRemover
    {
        Sweptable GetSweptable(double fractionTolerance);
    }
}
