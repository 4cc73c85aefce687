/*
 * Declares a two-value enum; by default JsonResume is 0 and Teamtailor is 1.
 */
using System;

namespace LanneVio.Converter;

public enum ExportKind
{
    JsonResume,
    Teamtailor
}
