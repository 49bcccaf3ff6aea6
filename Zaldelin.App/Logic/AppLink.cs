/*
 * Holds a token, region and state together as one immutable value.
 */
namespace Zaldelin.App.Logic;

/// <summary>
/// Two links compare equal when all three strings match.
/// </summary>
public sealed record AppLink(string Token, string Region, string State);
