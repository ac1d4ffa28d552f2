/*
 * Turns 3D points into 2D preview coordinates, either as a plan view that drops Z or as a 30°
 * isometric view. It also computes a FitTransform that scales and centres a bounding box in a
 * canvas, and the Lerp overloads blend points or whole transforms for animation.
 */
using System;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>2D projections and preview geometry transforms.</summary>
    public static class PreviewTransforms
    {
        /// <summary>
        /// True isometric projection (30° axes). Z is screen-up.
        /// </summary>
        public static Pt2 TrueIsometric(Pt3 p)
        {
            const double C = 0.86602540378443864676372317075294; // cos 30°
            // Example: (1,0,0) maps to (0.866, 0.5); raising Z lowers the second coordinate one
            // for one.
            return new Pt2((p.X - p.Y) * C, (p.X + p.Y) * 0.5 - p.Z);
        }

        public static Pt2 PlanProjection(Pt3 p) => new Pt2(p.X, p.Y);

        /// <summary>Linearly interpolates two projected points.</summary>
        public static Pt2 Lerp(Pt2 a, Pt2 b, double t) =>
            new Pt2((1d - t) * a.X + t * b.X, (1d - t) * a.Y + t * b.Y);

        /// <summary>Linear blend of two fit transforms (preview animation).</summary>
        public static FitTransform Lerp(FitTransform a, FitTransform b, double t) =>
            new FitTransform(
                (1d - t) * a.Scale + t * b.Scale,
                (1d - t) * a.OffsetX + t * b.OffsetX,
                (1d - t) * a.OffsetY + t * b.OffsetY);

        /// <summary>Scale + offset fitting a bounding box inside the canvas.</summary>
        public static FitTransform Fit(
            double minX, double minY, double maxX, double maxY,
            double canvasWidth, double canvasHeight, double margin)
        {
            // A box that is a single point keeps scale 1 and puts that point at the canvas centre.
            if (maxX - minX < 1e-9 && maxY - minY < 1e-9)
                return new FitTransform(1d, canvasWidth / 2 - minX, canvasHeight / 2 - minY);

            // A box that is flat on one axis floors that size at 1e-9, so that axis's ratio is
            // huge and Min picks the other one.
            double sizeX = Math.Max(maxX - minX, 1e-9);
            double sizeY = Math.Max(maxY - minY, 1e-9);
            // The inner area never drops below 1, even when the margins use up the whole canvas.
            double innerW = Math.Max(canvasWidth - 2 * margin, 1d);
            double innerH = Math.Max(canvasHeight - 2 * margin, 1d);

            // Example: box 0..100 by 0..50, canvas 400×300, margin 10 gives scale min(3.8, 5.6) =
            // 3.8 and offsets 10 and 55, centring the box.
            double scale = Math.Min(innerW / sizeX, innerH / sizeY);
            double offsetX = (canvasWidth - sizeX * scale) / 2.0 - minX * scale;
            double offsetY = (canvasHeight - sizeY * scale) / 2.0 - minY * scale;

            return new FitTransform(scale, offsetX, offsetY);
        }
    }

    public readonly struct Pt2 { public double X { get; } public double Y { get; } public Pt2(double x, double y) { X = x; Y = y; } }
}
