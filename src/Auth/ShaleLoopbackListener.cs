using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ShalePlugin.Auth
{
    /// <summary>
    /// A one-shot loopback listener for <see cref="ShaleAuthFlow"/>: it binds an ephemeral
    /// 127.0.0.1 port, records a PKCE verifier and state, and waits until the sign-in browser
    /// tab is redirected back with <c>code</c> + <c>state</c>. Requests that do not match the
    /// expected state are ignored.
    /// </summary>
    public sealed class ShaleLoopbackListener : IShaleLoopbackListener, IDisposable
    {
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

        // Bounds how long one connection may dawdle, and how many bytes it may send: a peer that
        // connects and says nothing must not be able to stall the sign-in past its deadline.
        private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);
        private const int MaxRequestBytes = 8192;

        private readonly TcpListener _listener;

        public int Port { get; }
        public string Verifier { get; }
        public string State { get; }
        /// <summary>
        /// Recomputed on every read, but the verifier never changes, so the value is always the
        /// same.
        /// </summary>
        public string Challenge => ShaleAuthFlow.ChallengeFor(Verifier);

        public ShaleLoopbackListener()
        {
            Verifier = ShaleAuthFlow.GenerateSecret();
            // The state travels in the login URL and comes back on the redirect, while the
            // verifier never leaves the plugin until the ticket is redeemed.
            State = ShaleAuthFlow.GenerateSecret();
            // Port 0 lets the OS pick a free port. Binding to loopback keeps the listener
            // unreachable from other machines.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            // Read after Start, because the chosen port is known only once the socket is bound. It
            // goes into the login URL.
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Serves connections until one of them is the Shale tab redirecting back, then answers it.
        /// Other connections are served too (a browser may preflight the redirect, or open the
        /// port for its own reasons) but neither do they end the wait nor block it: each gets one
        /// bounded read, is ignored, and the loop accepts again until <paramref name="timeout"/>.
        /// </summary>
        public async Task<ShaleLoopbackRequest> WaitForTicketAsync(TimeSpan timeout)
        {
            // One deadline covers the whole wait, so repeated ignored connections cannot extend
            // it.
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    return ShaleLoopbackRequest.Ignored;
                }

                TcpClient client;
                try
                {
                    var acceptTask = _listener.AcceptTcpClientAsync();
                    // WhenAny bounds the accept by the remaining time, since the accept itself has
                    // no timeout.
                    if (await Task.WhenAny(acceptTask, Task.Delay(remaining)) != acceptTask)
                    {
                        return ShaleLoopbackRequest.Ignored;
                    }
                    client = await acceptTask;
                }
                catch (Exception ex) when (ex is ObjectDisposedException or SocketException or InvalidOperationException)
                {
                    return ShaleLoopbackRequest.Ignored;
                }

                using (client)
                {
                    var request = await ServeOneAsync(client);
                    if (request.Outcome != ShaleLoopbackOutcome.Ignored)
                    {
                        return request;
                    }
                }
            }
        }

        private async Task<ShaleLoopbackRequest> ServeOneAsync(TcpClient client)
        {
            using var stream = client.GetStream();

            // Only this single read is parsed, so the request line must arrive within it. Later
            // bytes are never read.
            var buffer = new byte[MaxRequestBytes];
            int read;
            try
            {
                using var deadline = new CancellationTokenSource(ReadTimeout);
                read = await stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                // A read error or the deadline: nothing arrived, and the next connection gets its turn.
                return ShaleLoopbackRequest.Ignored;
            }

            if (read <= 0)
            {
                return ShaleLoopbackRequest.Ignored;
            }

            var request = Encoding.ASCII.GetString(buffer, 0, read);
            // Only the request line matters. Headers and any body are ignored.
            var firstLine = request.Split(new[] { '\r', '\n' })[0];
            var result = ShaleAuthFlow.ParseLoopbackRequest(firstLine, State);

            var delivered = result.Outcome == ShaleLoopbackOutcome.Ticket;
            // Ignored requests get 400. A matched redirect gets 200 even when it reports a
            // failure, and then carries the failure page.
            var response = ShaleAuthFlow.BuildHttpResponse(
                result.Outcome == ShaleLoopbackOutcome.Ignored ? 400 : 200,
                delivered ? ShaleAuthFlow.SuccessPageHtml : ShaleAuthFlow.FailurePageHtml);
            try
            {
                var bytes = Encoding.UTF8.GetBytes(response);
                await stream.WriteAsync(bytes, 0, bytes.Length);
            }
            catch (IOException)
            {
                // The tab may already be gone; the verdict still stands.
            }

            return result;
        }

        public void Dispose()
        {
            try
            {
                _listener.Stop();
            }
            catch (SocketException)
            {
            }
        }
    }
}
