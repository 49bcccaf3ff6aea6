using System.Text.Json.Serialization;

namespace Zaldelin.Core;

/// <summary>
/// One path rule: a path pattern, a decision, and optional method/transport scoping.
/// </summary>
public sealed record PathRule(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("rule")] RuleDecision Rule,
    [property: JsonPropertyName("method")] string? Method = null,
    [property: JsonPropertyName("transport")] string? Transport = null);

/// <summary>
/// The compiled rules for one protected host.
/// </summary>
public sealed record HostRules(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("rules")] IReadOnlyList<PathRule> Rules);

/// <summary>
/// The full compiled-rule set, tagged with a version number.
/// </summary>
public sealed record AgentRules(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("hosts")] IReadOnlyList<HostRules> Hosts);

/// <summary>
/// What a path rule decides: send the request to the router at <see cref="EngineOptions.ProxyBase"/>,
/// or let it go direct to its origin.
/// </summary>
public enum RuleDecision
{
    Direct,
    Route,
}
