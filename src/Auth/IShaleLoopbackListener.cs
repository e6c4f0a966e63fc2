using System;
using System.Threading.Tasks;

namespace ShalePlugin.Auth
{
    /// <summary>
    /// The one-shot local listener that receives the browser's redirect with the login ticket.
    /// </summary>
    public interface IShaleLoopbackListener : IDisposable
    {
        int Port { get; }

        string Verifier { get; }

        string State { get; }

        string Challenge { get; }

        Task<ShaleLoopbackRequest> WaitForTicketAsync(TimeSpan timeout);
    }
}
