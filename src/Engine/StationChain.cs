/*
 * A polyline of knots, each tagged with a station (a distance along the curve), that answers
 * point-at-station and station-of-point queries. Create drops knots whose X or Y is not finite and
 * moves the rest so the first kept knot is the origin. It keeps the supplied stations when they
 * are finite, non-decreasing and span a positive length. Otherwise it rebuilds them as cumulative
 * chord lengths, stretched to domainLength when that is positive and finite. Returned points
 * always have Z = 0.
 */
using System;
using System.Collections.Generic;
namespace SmartSlopeGenerator.Engine
{
    public sealed class StationChain
    {
        /// <summary>
        /// The origin is subtracted from every kept knot, so the segment math works on small local
        /// offsets; it is added back onto each returned point.
        /// </summary>
        private readonly double _originX;
        private readonly double _originY;
        private readonly double[] _xs;
        private readonly double[] _ys;
        /// <summary>
        /// The stations are non-decreasing whether they were supplied or rebuilt, which the binary
        /// search in PointAtStation relies on.
        /// </summary>
        private readonly double[] _stations;
        private StationChain(double originX, double originY, double[] xs, double[] ys, double[] stations)
        {
            _originX = originX;
            _originY = originY;
            _xs = xs;
            _ys = ys;
            _stations = stations;
        }
        public int KnotCount { get { return _stations.Length; } }
        public double StartStation { get { return _stations[0]; } }
        public double EndStation { get { return _stations[_stations.Length - 1]; } }
        /// <summary>
        /// Throws if the lists differ in length or if fewer than two finite knots remain;
        /// stationsRepaired reports whether the supplied stations were replaced.
        /// </summary>
        public static StationChain Create(IReadOnlyList<double> stations, IReadOnlyList<Pt3> points, double domainLength, out bool stationsRepaired)
        {
            if (stations == null || points == null || stations.Count != points.Count)
                throw new ArgumentException("Knot stations and points must be parallel lists.");
            var xs = new List<double>(stations.Count);
            var ys = new List<double>(points.Count);
            var rawStations = new List<double>(stations.Count);
            for (int i = 0; i < stations.Count; i++)
            {
                var point = points[i];
                // The station at the same index is skipped as well, so the three lists stay
                // parallel.
                if (double.IsNaN(point.X) || double.IsInfinity(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.Y)) continue;
                xs.Add(point.X);
                ys.Add(point.Y);
                rawStations.Add(stations[i]);
            }
            if (ys.Count < 2) throw new ArgumentException("A station chain needs at least two usable knots.");
            double originX = xs[0], originY = ys[0];
            double[] localX = new double[ys.Count], localY = new double[ys.Count];
            for (int i = 0; i < ys.Count; i++)
            {
                localX[i] = xs[i] - originX;
                localY[i] = ys[i] - originY;
            }
            stationsRepaired = !StationsUsable(rawStations);
            double[] curveStations;
            if (!stationsRepaired)
            {
                curveStations = new double[rawStations.Count];
                for (int i = 0; i < rawStations.Count; i++) curveStations[i] = rawStations[i];
            }
            else
            {
                // The rebuilt stations are cumulative chord lengths: knots (0,0), (3,4), (3,10)
                // give 0, 5, 11, and a domainLength of 22 scales them by 2 to 0, 10, 22.
                curveStations = new double[localX.Length];
                for (int i = 1; i < localX.Length; i++)
                {
                    double deltaX = localX[i] - localX[i - 1];
                    double deltaY = localY[i] - localY[i - 1];
                    curveStations[i] = curveStations[i - 1] + Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                }
                double tail = curveStations[curveStations.Length - 1];
                // A total length of zero means every kept knot sits on the same point, so no
                // station could tell them apart.
                if (!(tail > 0.0))
                    throw new ArgumentException("Every knot of the station chain coincides — no curve to answer for.");
                // A domainLength that is zero, negative, infinite or NaN leaves the raw chord
                // lengths unscaled.
                if (domainLength > 0.0 && !double.IsInfinity(domainLength))
                {
                    double scale = domainLength / tail;
                    for (int i = 0; i < curveStations.Length; i++) curveStations[i] *= scale;
                }
            }
            return new StationChain(originX, originY, localX, localY, curveStations);
        }
        private static bool StationsUsable(IReadOnlyList<double> stations)
        {
            for (int i = 0; i < stations.Count; i++)
            {
                double value = stations[i];
                if (double.IsNaN(value) || double.IsInfinity(value)) return false;
                if (i > 0 && value < stations[i - 1]) return false;
            }
            // Stations that are finite and ordered but all equal, such as 5, 5, 5, still count as
            // unusable.
            return stations[stations.Count - 1] - stations[0] > 0.0;
        }
        public Pt3 PointAtStation(double station)
        {
            double query = station;
            // A NaN query maps to the first station, and any query past either end is clamped to
            // that end.
            if (double.IsNaN(query)) query = _stations[0];
            query = Math.Max(_stations[0], Math.Min(query, _stations[_stations.Length - 1]));
            // When stations repeat, the exact-hit branch may return any of the equal knots.
            int found = Array.BinarySearch(_stations, query);
            if (found >= 0) return new Pt3(_originX + _xs[found], _originY + _ys[found], 0.0);
            // The query lies inside the range but matches no station, so ~found is the index of
            // the first larger station; for stations 0, 10, 22 and a query of 16 it is 2, giving
            // previous 1, next 2 and t = 6/12 = 0.5.
            int after = ~found;
            int previous = Math.Max(0, after - 1);
            int next = Math.Min(previous + 1, _stations.Length - 1);
            double span = _stations[next] - _stations[previous];
            // A near-zero span between the bracketing stations falls back to the earlier knot and
            // avoids dividing by zero.
            double t = span < 1e-12 ? 0.0 : (query - _stations[previous]) / span;
            return new Pt3(_originX + _xs[previous] + (_xs[next] - _xs[previous]) * t, _originY + _ys[previous] + (_ys[next] - _ys[previous]) * t, 0.0);
        }
        public void Project(Pt3 query, out Pt3 closest, out double station)
        {
            double qx = query.X - _originX, qy = query.Y - _originY;
            double best = double.MaxValue, bestX = _xs[0], bestY = _ys[0];
            station = _stations[0];
            for (int i = 0; i < _xs.Length - 1; i++)
            {
                double ax = _xs[i], ay = _ys[i];
                double dx = _xs[i + 1] - ax, dy = _ys[i + 1] - ay;
                double denom = dx * dx + dy * dy;
                // A zero-length segment is treated as its start point; t is clamped so that the
                // closest point stays on the segment.
                double t = denom < 1e-24 ? 0.0 : ((qx - ax) * dx + (qy - ay) * dy) / denom;
                t = Math.Max(0.0, Math.Min(1.0, t));
                double px = ax + dx * t, py = ay + dy * t;
                double ex = qx - px, ey = qy - py;
                double dist = ex * ex + ey * ey;
                // Because the test is strict, the earliest segment wins a tie, for example a query
                // nearest a knot shared by two segments.
                if (dist < best)
                {
                    best = dist;
                    bestX = px;
                    bestY = py;
                    // The station is interpolated along the winning segment by the same t as its
                    // point.
                    station = _stations[i] + (_stations[i + 1] - _stations[i]) * t;
                }
            }
            closest = new Pt3(_originX + bestX, _originY + bestY, 0.0);
        }
        public double StationAt(Pt3 query)
        {
            Project(query, out _, out double station);
            return station;
        }
    }
}
