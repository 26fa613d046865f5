using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// One engine per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewLabyrinth.Tests
{
    static class Setup
    {
        // Settings go to a fresh folder, never to the user's own.
        [ModuleInitializer]
        internal static void Init()
        {
            string dir = Path.Combine(Path.GetTempPath(), "nl3d-tests-" + System.Environment.ProcessId);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            // UPnP searches go to a loopback port where no router listens, never to the multicast group.
            System.Environment.SetEnvironmentVariable(Upnp.DiscoveryVariable, "127.0.0.1:9");
        }
    }
}
