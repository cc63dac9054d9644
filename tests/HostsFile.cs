using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenleLio.Connector.SSO.Plugin.Tests
{
    // The hosts file HostsFileManager edits under Mono: drivers/etc/hosts under the working directory.
    internal static class HostsFile
    {
        public static readonly string FilePath = Path.Combine("drivers", "etc", "hosts");

        public static void Write(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines);
        }

        public static string[] Read() => File.ReadAllLines(FilePath);
    }
}
