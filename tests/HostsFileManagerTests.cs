/*
 * Checks HostsFileManager.UpdateMapping against hosts files written through HostsFile: a name
 * already present, a block missing its end marker, and an absent file. Each case compares the
 * whole file afterwards.
 */
using System.IO;
using FenleLio.Connector.SSO.Plugin.Application;
using Xunit;

namespace FenleLio.Connector.SSO.Plugin.Tests
{
    public class HostsFileManagerTests
    {
        [Fact]
        public void A_name_already_in_the_block_is_kept_and_not_added_again()
        {
            HostsFile.Write("127.0.0.1\tlocalhost", Constants.BeginMarker, "10.0.0.5\tsso.example.com", Constants.EndMarker);

            Assert.True(new HostsFileManager().UpdateMapping("10.0.0.9", "sso.example.com"));

            Assert.Equal(new[] { "127.0.0.1\tlocalhost", Constants.BeginMarker, "10.0.0.5\tsso.example.com", Constants.EndMarker },
                HostsFile.Read());
        }

        [Fact]
        public void A_block_with_no_end_marker_gets_one()
        {
            HostsFile.Write("127.0.0.1\tlocalhost", Constants.BeginMarker, "10.0.0.5\tsso.example.com");

            Assert.True(new HostsFileManager().UpdateMapping("10.0.0.6", "api.example.com"));

            Assert.Equal(new[] { "127.0.0.1\tlocalhost", Constants.BeginMarker, "10.0.0.5\tsso.example.com", "10.0.0.6\tapi.example.com", Constants.EndMarker },
                HostsFile.Read());
        }

        [Fact]
        public void A_missing_hosts_file_gives_false()
        {
            // Writing no lines still creates the drivers/etc directory, so after the delete only
            // the file itself is missing.
            HostsFile.Write();
            File.Delete(HostsFile.FilePath);

            Assert.False(new HostsFileManager().UpdateMapping("10.0.0.5", "sso.example.com"));
        }
    }
}
