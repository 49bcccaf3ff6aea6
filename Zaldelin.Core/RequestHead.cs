using System;
using System.Collections.Generic;
using System.Linq;

namespace Zaldelin.Core
{
    /// <summary>
    /// HTTP/1.1 request head. Value-preserving: the Target is the raw request-target (origin-form path plus query),
    /// the Value of every header is exactly as received after trimming OWS.
    /// </summary>
    internal sealed class RequestHead
    {
        /// <summary>
        /// Defaults to empty rather than null so callers can compare without null checks.
        /// </summary>
        public string Method { get; init; } = "";
        public string Target { get; init; } = "";
        /// <summary>
        /// Any value other than exactly "HTTP/1.0" takes the persistent-by-default branch of
        /// KeepAlive.
        /// </summary>
        public string Version { get; init; } = "HTTP/1.1";

        /// <summary>Ordered, repeatable; names are compared case-insensitively via <see cref="Get"/>.</summary>
        public List<KeyValuePair<string, string>> Headers { get; init; } = new();

        /// <summary>First header with that name, ordinal case-insensitive (RFC 9110). Null if absent.</summary>
        public string? Get(string name)
        {
            // Linear scan in arrival order, so a repeated header yields its first value and later
            // duplicates are ignored.
            foreach (var kv in Headers)
                if (kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        /// <summary>True when <paramref name="name"/> appears with a comma-separated member equal to
        /// <paramref name="token"/> (e.g. Connection: keep-alive, Upgrade), OWS-trimmed, ordinal case-insensitive.</summary>
        public bool HasToken(string name, string token) =>
            Headers.Any(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)
                          && h.Value.Split(',').Any(t => t.Trim().Equals(token, StringComparison.OrdinalIgnoreCase)));

        /// <summary>Whether the connection should stay open after this exchange: HTTP/1.0 requires keep-alive,
        /// HTTP/1.1 requires the absence of close (RFC 9112 §9.3).</summary>
        public bool KeepAlive => Version == "HTTP/1.0"
            ? HasToken("connection", "keep-alive")
            : !HasToken("connection", "close");

        /// <summary>
        /// Matches only the token, not its case or position, so "Upgrade: WebSocket" and "Upgrade:
        /// h2c, websocket" both count; the Connection: Upgrade header is not checked here.
        /// </summary>
        public bool IsWebSocketUpgrade => HasToken("upgrade", "websocket");
    }
}
