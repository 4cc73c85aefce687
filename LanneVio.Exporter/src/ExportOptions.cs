/*
 * Immutable records holding optional export settings, each defaulting to null, and an export's
 * outcome.
 */
using System;

namespace LanneVio.Exporter;

public sealed record ExportOptions(
    string? FileName = null,
    string? ContentType = null,
    string? ApiToken = null,
    Uri? Endpoint = null);

public sealed record ExportResult(
    bool Success,
    string? Location,
    string? Message);
