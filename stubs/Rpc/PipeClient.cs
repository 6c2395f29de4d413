// Stand-in for the maker's RPC transport library: a named-pipe client. It cannot check the
// server's signature here, so PipeSecuritySettings only carries the trusted hashes.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.RPC.Transport
{
    /// <summary>
    /// The certificate hashes a server must be signed with. This stand-in cannot check the server
    /// it connects to, so the hashes are carried and not verified.
    /// </summary>
    public sealed class PipeSecuritySettings
    {
        public PipeSecuritySettings(string[] validCertificateHashes)
        {
            ValidCertificateHashes = validCertificateHashes ?? new string[0];
        }

        public string[] ValidCertificateHashes { get; }
    }

    public sealed class PipeClient : IDisposable
    {
        private readonly string pipeName;
        private NamedPipeClientStream pipe;

        public PipeClient(string pipeName, PipeSecuritySettings securitySettings, TraceSource traceSource)
        {
            this.pipeName = pipeName;
            traceSource.TraceEvent(TraceEventType.Warning, 0,
                "{0}: the server's signature is not checked against {1} trusted hashes by this stand-in",
                pipeName, securitySettings.ValidCertificateHashes.Length);
        }

        /// <summary>Connects a new pipe to the server, waiting at most a second.</summary>
        public async Task<Stream> ConnectAsync(CancellationToken token)
        {
            var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await client.ConnectAsync(1000, token);
            }
            catch
            {
                client.Dispose();
                throw;
            }

            pipe = client;
            return client;
        }

        public void Dispose()
        {
            pipe?.Dispose();
        }
    }
}
