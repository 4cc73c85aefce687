/*
 * Hands out in-memory payloads once each: Consume finds an entry by case-insensitive name or,
 * failing that, by exact token, checks the caller's token, and removes the entry on success. It
 * returns an HTTP status code with the payload, under one lock.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace LanneVio.ViewerHost;

internal sealed class ViewerPayloadStore
{
    private readonly Dictionary<string, ViewerServer.InMemoryPayload> _payloads;
    private readonly System.Threading.Lock _gate;

    public ViewerPayloadStore(IDictionary<string, ViewerServer.InMemoryPayload> payloads)
    {
        // Copies the caller's map, so removals here don't touch it; keys that differ only in case
        // make this constructor throw.
        _payloads = new Dictionary<string, ViewerServer.InMemoryPayload>(
            payloads,
            StringComparer.OrdinalIgnoreCase);
        _gate = new System.Threading.Lock();
    }

    public (int StatusCode, ViewerServer.InMemoryPayload? Payload) Consume(string? name, string? token)
    {
        // The lock keeps lookup, token check and removal together, so two concurrent calls can't
        // both get 200 for one payload.
        lock (_gate)
        {
            string? resolvedName = null;
            ViewerServer.InMemoryPayload? payload;

            // A missing name reads as an empty one, so the token fallback below still runs.
            name ??= string.Empty;
            if (_payloads.TryGetValue(name, out payload))
            {
                resolvedName = name;
            }
            else if (!string.IsNullOrWhiteSpace(token))
            {
                foreach (var candidate in _payloads)
                {
                    if (string.Equals(candidate.Value.Token, token, StringComparison.Ordinal))
                    {
                        resolvedName = candidate.Key;
                        payload = candidate.Value;
                        break;
                    }
                }
            }

            if (payload == null)
            {
                return (StatusCodes.Status404NotFound, null);
            }

            // Even a name match needs the right token: a wrong one returns 403 and leaves the
            // entry in place.
            if (string.IsNullOrWhiteSpace(token) || !token.Equals(payload.Token, StringComparison.Ordinal))
            {
                return (StatusCodes.Status403Forbidden, null);
            }

            // resolvedName is set whenever payload is, so after this removal any later call for
            // the same payload gets 404.
            _payloads.Remove(resolvedName!);
            return (StatusCodes.Status200OK, payload);
        }
    }
}
