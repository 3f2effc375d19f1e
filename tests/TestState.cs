using StandIn;

// The stand-ins keep static state, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JallaTec.Tests;

/// <summary>Base for tests: each starts from cleared stand-in state.</summary>
public abstract class TestState
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this runs before every test.
    /// </summary>
    protected TestState() => Host.Reset();
}
