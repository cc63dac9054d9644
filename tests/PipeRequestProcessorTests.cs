/*
 * Checks that a connected client which sends no bytes leaves ProcessAsync waiting in its read
 * until the token's 500 ms timer cancels it. It also checks that the hosts file stays untouched.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using FenleLio.Connector.SSO.Plugin.Application;
using Xunit;

namespace FenleLio.Connector.SSO.Plugin.Tests
{
    public class PipeRequestProcessorTests
    {
        [Fact]
        public async Task A_client_that_sends_nothing_is_cut_off_when_the_token_is_cancelled()
        {
            HostsFile.Write("127.0.0.1\tlocalhost");
            const string pipeName = "FenleLio.Connector.SSO.Plugin.Tests.Silent";
            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
            {
                // The server's wait starts before the client's blocking Connect and is awaited
                // after it, so one thread joins both ends.
                Task connected = server.WaitForConnectionAsync();
                client.Connect(5000);
                await connected;

                var processor = new PipeRequestProcessor(new HostsFileManager());
                // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => processor.ProcessAsync(server, cts.Token));
            }

            Assert.Equal(new[] { "127.0.0.1\tlocalhost" }, HostsFile.Read());
        }
    }
}
