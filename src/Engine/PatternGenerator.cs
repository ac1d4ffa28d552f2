using System.Collections.Generic;

namespace SmartSlopeGenerator.Engine
{
    public static class PatternGenerator
    {
        public static List<SlopePrimitive> Generate(SlopeRequest request, IReadOnlyList<StationSample> samples, out int skippedStations)
        {
            var primitives = new List<SlopePrimitive>();
            skippedStations = 0;

            double shortRatio = request.ShortStrokeRatioPercent / 100.0;

            for (int i = 0; i < samples.Count; i++)
            {
                var s = samples[i];
                // When the crest is lower than the toe, the ends are swapped so the stroke runs
                // from the higher edge.
                bool reverse = request.AutoOrient && s.Crest3D.Z < s.Toe3D.Z;

                var c = reverse ? s.Toe3D : s.Crest3D;
                var t = reverse ? s.Crest3D : s.Toe3D;
                var topSide = request.AutoOrient ? (reverse ? SlopeSide.Cut : SlopeSide.Fill) : SlopeSide.Generic;

                var start = request.Is3D ? c : new Pt3(c.X, c.Y, 0.0);
                var end = request.Is3D ? t : new Pt3(t.X, t.Y, 0.0);

                var vec = end - start;
                if (vec.Length < 0.001)
                {
                    skippedStations++;
                    continue;
                }

                bool isShort = false;
                if (request.Style == PatternStyle.LongOneShort) isShort = (i % 2 != 0);
                else if (request.Style == PatternStyle.LongTwoShorts) isShort = (i % 3 != 0);

                double computedLength = vec.Length - request.Offset;
                if (request.Style != PatternStyle.Fixed && isShort) computedLength *= shortRatio;
                if (computedLength < 0) computedLength = 0;
                // Strokes shortened away by Offset are dropped here without adding to
                // skippedStations.
                if (computedLength <= 0.01) continue;

                var dir = vec.Normalized();
                var strokeEnd = start + dir * computedLength;

                // A stroke parallel to the Z axis gives a zero cross product, so it gets no
                // triangle and no tick and falls back to a plain line.
                var perpLocal = dir.Cross(Vec3.ZAxis);
                bool hasPerp = perpLocal.Length > 1e-9;

                if (request.DrawTriangles && !isShort && hasPerp)
                {
                    var perp = perpLocal.Normalized();
                    // With Step 10 and 25 percent, halfW is 2.5, so the triangle base is 5 wide.
                    double halfW = request.Step * (request.TaperBaseWidthPercent / 100.0);
                    primitives.Add(new TriangleDef(start + (perp * halfW), start - (perp * halfW), strokeEnd) { Side = topSide });
                }
                else
                {
                    primitives.Add(new LineDef(start, strokeEnd) { Side = topSide });
                }

                if (isShort)
                {
                    if (request.Ending == StrokeEnding.Circle)
                    {
                        double r = request.Step * 0.06;
                        // The circle sits r*6 beyond the stroke end; for example, Step 10 gives r
                        // 0.6 and a centre 3.6 past the end.
                        var center = strokeEnd + dir * (r * 6.0);
                        primitives.Add(new CircleDef(center, r) { Side = topSide });
                    }
                    else if (request.Ending == StrokeEnding.TickTShape && hasPerp)
                    {
                        var perp = perpLocal.Normalized();
                        double tl = request.Step * 0.2;
                        primitives.Add(new TickDef(strokeEnd + perp * tl, strokeEnd - perp * tl) { Side = topSide });
                    }
                }
            }
            return primitives;
        }
    }
}
