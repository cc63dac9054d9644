using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace FenleLio.Connector.SSO.Plugin.Application
{
    internal class PipeRequestProcessor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly HostsFileManager hostsManager;

        public PipeRequestProcessor(HostsFileManager hostsManager)
        {
            this.hostsManager = hostsManager;
        }

        /// <summary>
        /// Serves one request: a UTF-8 line "ip\tfqdn[\ttrue]" in, one line "True" or "False" out.
        /// </summary>
        /// <param name="stream">The client connection</param>
        /// <param name="cancellationToken">Ends the read when cancelled</param>
        public async Task ProcessAsync(Stream stream, CancellationToken cancellationToken)
        {
            string request = await ReadLineAsync(stream, cancellationToken).ConfigureAwait(false);
            if (request == null)
            {
                // The client closed before sending a whole line.
                return;
            }

            string[] fields = request.TrimEnd('\r').Split('\t');
            string ipAddress = fields[0];
            string fqdn = fields.Length > 1 ? fields[1] : string.Empty;
            bool removePrevious = fields.Length > 2 && bool.TryParse(fields[2], out bool remove) && remove;
            logger.Info($"Request to map '{fqdn}' to '{ipAddress}', remove previous: {removePrevious}");

            bool status = hostsManager.UpdateMapping(ipAddress, fqdn, removePrevious);
            byte[] response = Encoding.UTF8.GetBytes(status + "\n");
            await stream.WriteAsync(response, 0, response.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads up to the first newline; null when the stream ends first.
        /// </summary>
        private static async Task<string> ReadLineAsync(Stream stream, CancellationToken cancellationToken)
        {
            MemoryStream line = new MemoryStream();
            byte[] buffer = new byte[1];
            while (await stream.ReadAsync(buffer, 0, 1, cancellationToken).ConfigureAwait(false) > 0)
            {
                if (buffer[0] == '\n')
                {
                    return Encoding.UTF8.GetString(line.ToArray());
                }

                line.WriteByte(buffer[0]);
            }

            return null;
        }
    }
}
