/*
 * Describes a CAD layer by name, RGB color, and frozen, off and locked flags.
 */
namespace SmartSlopeGenerator.Abstractions;

public sealed record LayerInfo(
    string Name,
    byte R, byte G, byte B,
    bool IsFrozen,
    bool IsOff,
    bool IsLocked);
