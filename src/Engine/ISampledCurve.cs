using System.Collections.Generic;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// An alignment curve in plan, parameterized by a chainage distance in plan
    /// units. Host-neutral.
    /// </summary>
    public interface ISampledCurve
    {
        double Length { get; }
        bool IsClosed { get; }
        /// <summary>
        /// The distance is in plan chainage units, from 0 to Length.
        /// </summary>
        Pt3 PointAtDistance(double distance);
        double DistanceAtPoint(Pt3 point);
        Pt3 ClosestPoint(Pt3 point);

        // Attaches a source-curve height to a sampled or projected plan point.
        Pt3 ElevateToSource(Pt3 planPoint);

        /// <summary>
        /// The chord tolerance limits how many shape points come back between the two stations.
        /// </summary>
        IReadOnlyList<Pt3> ShapePointsBetween(double startStation, double endStation, double chordTolerance);
    }
}
