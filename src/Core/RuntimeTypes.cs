/*
 * Declares the contract for a tunnel runner, the traffic figures it returns and the two tunnel
 * modes.
 */
using System;
using System.Threading.Tasks;

namespace VelraRel.Core;

public sealed record TrafficSnapshot(long Download, long Upload, int Connections);

public interface ITunnelRunner : IDisposable
{
    event Action<string>? LogLine;
    bool IsRunning { get; }
    string CorePath { get; set; }
    string InterfaceName { get; }
    bool HasLocalProxy { get; }
    bool Start(string path);
    void Stop();
    /// <summary>
    /// The result is nullable, so callers must handle a missing snapshot.
    /// </summary>
    Task<TrafficSnapshot?> GetTrafficAsync();
}

public enum TunnelMode
{
    Tun,
    Proxy
}
