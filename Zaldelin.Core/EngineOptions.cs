namespace Zaldelin.Core;

/// <summary>Construction options for the engine (state directory, port, the upstream base, rule refresh, and logging).</summary>
/// <param name="StateDirectory">The directory holding the engine's state.</param>
/// <param name="Port">TCP port to listen on (default 47820).</param>
/// <param name="ProxyBase">Base URI that matched requests are sent to; null by default.</param>
/// <param name="RefreshRules">Whether to refresh the rule set at startup (default true).</param>
/// <param name="Log">Optional one-line logger.</param>
public sealed record EngineOptions(
    string StateDirectory,
    int Port = 47820,
    Uri? ProxyBase = null,
    bool RefreshRules = true,
    Action<string>? Log = null);
