/*
 * Checks that Worker.Stop deletes the marked block, markers included, and keeps the lines both
 * before and after it.
 */
using Xunit;

namespace FenleLio.Connector.SSO.Plugin.Tests
{
    public class WorkerTests
    {
        [Fact]
        public void Stop_removes_the_block_and_keeps_the_other_lines()
        {
            HostsFile.Write("127.0.0.1\tlocalhost", Constants.BeginMarker, "10.0.0.5\tsso.example.com", Constants.EndMarker, "10.1.1.1\tother");

            using (var worker = new Worker())
            {
                // Stop is called before the using block disposes the worker.
                worker.Stop();
            }

            Assert.Equal(new[] { "127.0.0.1\tlocalhost", "10.1.1.1\tother" }, HostsFile.Read());
        }
    }
}
