using System;
using SmartSlopeGenerator.Engine;

namespace SmartSlopeGenerator.Cad
{
    /// <summary>Guards for what a curve query hands to or takes from the host.</summary>
    internal static class CurveFallback
    {
        /// <summary>The station held within [0, length].</summary>
        public static double ClampStation(double station, double length) => Math.Max(0.0, Math.Min(station, length));

        /// <summary>True when X, Y and Z are all finite.</summary>
        public static bool IsUsable(Pt3 p) => IsFinite(p.X) && IsFinite(p.Y) && IsFinite(p.Z);

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
