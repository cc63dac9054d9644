using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using FenleLio.Connector.SSO.Plugin.Application;
using Xunit;

namespace FenleLio.Connector.SSO.Plugin.Tests
{
    public class PipeRoundTripTests
    {
        // Under Mono a client that connects while the previous connection is being closed is reset
        // before its request is read; it tries again, as a Windows client waits for a busy pipe.
        internal static string Send(string request)
        {
            for (int attempt = 1; ; attempt++)
            {
                using (var client = new NamedPipeClientStream(".", NamedPipeServerHost.PipeName, PipeDirection.InOut))
                {
                    client.Connect(5000);
                    byte[] bytes = Encoding.UTF8.GetBytes(request);
                    try
                    {
                        client.Write(bytes, 0, bytes.Length);
                        return new StreamReader(client, Encoding.UTF8).ReadLine();
                    }
                    catch (IOException) when (attempt < 5)
                    {
                        Thread.Sleep(200);
                    }
                }
            }
        }

        [Fact]
        public void Requests_map_names_in_the_marked_block_and_replace_it_when_asked()
        {
            HostsFile.Write("127.0.0.1\tlocalhost");
            var host = new NamedPipeServerHost(new PipeRequestProcessor(new HostsFileManager()));
            var cts = new CancellationTokenSource();
            // Not awaited after cancelling: under Mono a waiting WaitForConnectionAsync ignores the token.
            host.RunAsync(cts.Token);
            try
            {
                Assert.Equal("True", Send("10.0.0.5\tsso.example.com\n"));
                Assert.Equal(new[] { "127.0.0.1\tlocalhost", "", Constants.BeginMarker, "10.0.0.5\tsso.example.com", Constants.EndMarker },
                    HostsFile.Read());

                Assert.Equal("True", Send("10.0.0.6\tapi.example.com\n"));
                Assert.Equal(new[] { "127.0.0.1\tlocalhost", "", Constants.BeginMarker, "10.0.0.5\tsso.example.com", "10.0.0.6\tapi.example.com", Constants.EndMarker },
                    HostsFile.Read());

                Assert.Equal("True", Send("10.0.0.7\tnew.example.com\ttrue\n"));
                Assert.Equal(new[] { "127.0.0.1\tlocalhost", "", Constants.BeginMarker, "10.0.0.7\tnew.example.com", Constants.EndMarker },
                    HostsFile.Read());

                // A client that leaves without reading its reply does not end the server.
                using (var client = new NamedPipeClientStream(".", NamedPipeServerHost.PipeName, PipeDirection.InOut))
                {
                    client.Connect(5000);
                    byte[] bytes = Encoding.UTF8.GetBytes("10.0.0.8\tgone.example.com\n");
                    client.Write(bytes, 0, bytes.Length);
                }
                Thread.Sleep(1000); // until the server has tried to reply
                Assert.Equal("True", Send("10.0.0.9\tnext.example.com\n"));
            }
            finally
            {
                cts.Cancel();
            }
        }
    }
}
