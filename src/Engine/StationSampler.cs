/*
 * Lists the stations, spaced by step, between distances d1 and d2 on a curve. On a closed curve
 * whose span covers the whole loop, it samples from 0 and leaves out the end, which coincides with
 * 0. On a closed curve whose span is more than half the loop, it goes the short way through the
 * seam: from the higher distance to the curve's end, then from 0 to the lower distance. Otherwise
 * it runs from the lower distance to the higher, and the argument order does not matter.
 */
using System;
using System.Collections.Generic;
namespace SmartSlopeGenerator.Engine
{
    public static class StationSampler
    {
        public static List<double> GetStations(double d1, double d2, double step, double curveLength, bool isClosed)
        {
            if (step <= 0.0)
                throw new ArgumentOutOfRangeException("step", step, "Station step must be greater than zero.");

            var stations = new List<double>();
            // The tolerance grows with step, so a span that falls short of the full length only by
            // rounding still counts as the whole loop.
            double epsClosed = Math.Max(step * 1e-6, 1e-9);
            double epsEnd = 1e-9;

            if (isClosed && Math.Abs(d1 - d2) >= curveLength - epsClosed)
            {
                for (double s = 0.0; s <= curveLength; s += step)
                {
                    if (curveLength - s < epsEnd) break;
                    stations.Add(s);
                }
            }
            else if (isClosed && Math.Abs(d1 - d2) > curveLength / 2.0)
            {
                double high = Math.Max(d1, d2);
                double low = Math.Min(d1, d2);

                // With length 100, d1 10, d2 80 and step 10, this gives 80, 90; 100 is dropped as
                // the seam, and the next loop adds 0, 10.
                for (double s = high; s <= curveLength; s += step)
                {
                    if (curveLength - s < epsEnd) break;
                    stations.Add(s);
                }
                for (double s = 0.0; s <= low; s += step)
                    stations.Add(s);
            }
            else
            {
                double start = Math.Min(d1, d2);
                double end = Math.Max(d1, d2);
                // The end is added only when repeated addition lands on it: 0 to 25 with step 10
                // gives 0, 10, 20.
                for (double s = start; s <= end; s += step)
                    stations.Add(s);
            }
            return stations;
        }
    }
}
