using Obremex.Core;

// The till keeps its data in process-wide statics (settings, database file), so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obremex.Core.Tests;

/// <summary>Points the data folder at a temporary one and starts each test from a new PC.</summary>
public static class TestEnv
{
    static TestEnv()
    {
        var dir = Path.Combine(Path.GetTempPath(), "obremex-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("OBREMEX_DATA", dir);
    }

    public static void Fresh() => AppSettings.Reset();
}
