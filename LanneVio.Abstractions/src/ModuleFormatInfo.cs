/*
 * Pairs a module descriptor with a format descriptor in an immutable record compared by value.
 */
namespace LanneVio.Abstractions;

public sealed record ModuleFormatInfo(
    ModuleDescriptor Module,
    ModuleFormatDescriptor Format);
