namespace SmartSlopeGenerator.Engine;

/// <summary>
/// Base record for slope-drawing primitives. Every primitive carries the side
/// it was generated on so a caller can filter by side without inspecting the
/// concrete subtype.
/// </summary>
public abstract record SlopePrimitive
{
  /// <summary>Side this primitive belongs to.</summary>
  public required SlopeSide Side { get; init; }
}

/// <summary>
/// A straight line between two 3D points.
/// </summary>
/// <param name="Start">Line start point.</param>
/// <param name="End">Line end point.</param>
public sealed record LineDef(Pt3 Start, Pt3 End) : SlopePrimitive;

/// <summary>
/// A planar triangle: two base points and an apex.
/// </summary>
/// <param name="BaseA">First base corner.</param>
/// <param name="BaseB">Second base corner.</param>
/// <param name="Apex">Apex corner.</param>
public sealed record TriangleDef(Pt3 BaseA, Pt3 BaseB, Pt3 Apex) : SlopePrimitive;

/// <summary>
/// A circle defined by a 3D center and a radius.
/// </summary>
/// <param name="Center">Center point in 3D.</param>
/// <param name="Radius">Radius (m).</param>
public sealed record CircleDef(Pt3 Center, double Radius) : SlopePrimitive;

/// <summary>
/// A single drafting tick — a short line segment.
/// </summary>
/// <param name="Start">Tick start.</param>
/// <param name="End">Tick end.</param>
public sealed record TickDef(Pt3 Start, Pt3 End) : SlopePrimitive;
