using Xunit;

namespace CubeTreeDemo.Tests;

/// <summary>Tests that read or set process-wide native state (gate counts, cache caps) run alone.</summary>
[CollectionDefinition("NativeGlobals", DisableParallelization = true)]
public class NativeGlobalsCollection
{
}
