using System;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ValbeVel.Tests
{
    static class TestSetup
    {
        /// <summary>Each run keeps its caches in a folder of its own.</summary>
        [ModuleInitializer]
        internal static void UseOwnDataFolder() =>
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("flow-tests-").FullName);
    }
}
