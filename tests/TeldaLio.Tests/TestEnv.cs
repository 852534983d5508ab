using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// Prefs and AppCtx are static: the tests share them and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldaLio.Tests
{
    /// <summary>
    /// Points the program's data folder at a fresh temporary folder before any test reads Prefs.
    /// </summary>
    internal static class TestEnv
    {
        public static string DataHome { get; private set; }

        [ModuleInitializer]
        internal static void Init()
        {
            DataHome = Path.Combine(Path.GetTempPath(), "teldalio-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }
    }
}
