/*
 * Immutable value record bundling one script request's inputs; only Tone is declared nullable.
 */
using Talvovio.Models;

namespace Talvovio.Services;

public sealed record ScriptRequest(
    string Topic,
    string Audience,
    int Minutes,
    string Notes,
    string? Tone,
    string Existing);
