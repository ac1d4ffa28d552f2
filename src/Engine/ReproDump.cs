/*
 * Plain settable classes that capture slope-engine runs for replay. A ReproDump holds a schema
 * version and a list of iterations, each carrying crest and toe curves, the request, a range, the
 * environment and the adjustment ranges. The From methods copy engine objects into this form.
 * ToEngineInputs goes the other way, rebuilding a SlopeRequest first and then both sampled curves
 * from it. Every collection and string property starts non-null, so a newly constructed instance
 * can be read without null checks.
 */
using System.Collections.Generic;
using System.Linq;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// Reproduction case file: captured (crest, toe, request) inputs of the slope engine,
    /// so a case can be replayed exactly.
    /// Schema is additive-only: new properties get default values; never rename/remove.
    /// </summary>
    public sealed class ReproDump
    {
        public const int CurrentSchemaVersion = 1;
        /// <summary>
        /// New dumps are stamped with the version this code writes.
        /// </summary>
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public string DumpedAtUtc { get; set; } = "";
        public List<ReproIteration> Iterations { get; set; } = new List<ReproIteration>();
    }

    /// <summary>One captured engine invocation (curves + request + context).</summary>
    public sealed class ReproIteration
    {
        public string CapturedAtUtc { get; set; } = "";
        public ReproEnvironment Environment { get; set; } = new ReproEnvironment();
        public ReproCurve Crest { get; set; } = new ReproCurve();
        public ReproCurve Toe { get; set; } = new ReproCurve();
        public ReproRequest Request { get; set; } = new ReproRequest();
        public ReproRange Range { get; set; } = new ReproRange();
        /// <summary>The adjustment ranges as created at capture time.</summary>
        public List<ReproAdjustedRange> AdjustmentsAsCreated { get; set; } = new List<ReproAdjustedRange>();

        /// <summary>
        /// Rebuilds the engine inputs the iteration was captured with, sampling both
        /// curves with the request's simplification tolerance.
        /// </summary>
        public (ISampledCurve Crest, ISampledCurve Toe, SlopeRequest Request) ToEngineInputs()
        {
            // The request is built first because its SimplifyTolerance goes to both curves, so
            // crest and toe are always simplified with the same tolerance.
            SlopeRequest r = Request.ToSlopeRequest();
            return (Crest.ToSampledCurve(r.SimplifyTolerance), Toe.ToSampledCurve(r.SimplifyTolerance), r);
        }
    }

    public sealed class ReproEnvironment
    {
        public string PluginVersion { get; set; } = "";
        public int InsUnitsCode { get; set; }
        public string HostProduct { get; set; } = "";
        public string HostVersion { get; set; } = "";
    }

    /// <summary>Curve geometry: vertices in curve order, Z kept.</summary>
    public sealed class ReproCurve
    {
        public string CurveType { get; set; } = "";
        public bool IsClosed { get; set; }
        public List<ReproVertex> Vertices { get; set; } = new List<ReproVertex>();
        public bool VerticesAreExact { get; set; }
        public double ProjectedPlanLength { get; set; }

        /// <summary>
        /// Copies the vertices in list order with Z kept; fewer than two vertices make the curve
        /// constructor throw ArgumentException.
        /// </summary>
        public PolylineSampledCurve ToSampledCurve(double simplifyTolerance = 0d) =>
            new PolylineSampledCurve(simplifyTolerance, IsClosed,
                Vertices.Select(v => new Pt3(v.X, v.Y, v.Z)).ToArray());
    }

    public sealed class ReproVertex
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public sealed class ReproRange
    {
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        /// <summary>
        /// These are free-form strings; nothing here checks them against the values noted beside
        /// them.
        /// </summary>
        public string DrawMode { get; set; } = "Entire";       // Entire | Custom
        public string StationsOf { get; set; } = "Crest";      // Crest | Toe
    }

    public sealed class ReproAdjustedRange
    {
        public double StartCrest { get; set; }
        public double EndCrest { get; set; }
        public double StartToe { get; set; }
        public double EndToe { get; set; }

        /// <summary>
        /// Field-for-field copy, so From followed by ToAdjustedRange returns the same four
        /// stations.
        /// </summary>
        public static ReproAdjustedRange From(AdjustedRange r) => new ReproAdjustedRange
        { StartCrest = r.StartCrest, EndCrest = r.EndCrest, StartToe = r.StartToe, EndToe = r.EndToe };

        public AdjustedRange ToAdjustedRange() => new AdjustedRange
        { StartCrest = StartCrest, EndCrest = EndCrest, StartToe = StartToe, EndToe = EndToe };
    }

    /// <summary>Serializable form of SlopeRequest (adjustments kept as ranges).</summary>
    public sealed class ReproRequest
    {
        public double Step { get; set; }
        public double ShortStrokeRatioPercent { get; set; }
        public double Offset { get; set; }
        public PatternStyle Style { get; set; }
        public StrokeEnding Ending { get; set; }
        public bool DrawTriangles { get; set; }
        public bool AutoOrient { get; set; }
        public bool Is3D { get; set; }
        public bool BuildBoundary { get; set; }
        public double StartDistance { get; set; }
        public double EndDistance { get; set; }
        public int MaxPrimitiveBudget { get; set; }
        public PerpendicularTo Perpendicular { get; set; }
        public double TaperBaseWidthPercent { get; set; }
        public bool SkipOverlappingStrokes { get; set; }
        /// <summary>See SlopeRequest.SimplifyStepFraction (0.05 when absent from a capture).</summary>
        public double SimplifyStepFraction { get; set; } = CurveSimplifier.DefaultStepFraction;
        /// <summary>
        /// Adjustments are kept as plain ranges; ToSlopeRequest turns each one back into an
        /// AdjustedRange.
        /// </summary>
        public List<ReproAdjustedRange> Adjustments { get; set; } = new List<ReproAdjustedRange>();

        /// <summary>
        /// A null Adjustments list on the request is captured as an empty list.
        /// </summary>
        public static ReproRequest From(SlopeRequest r) => new ReproRequest
        {
            Step = r.Step, ShortStrokeRatioPercent = r.ShortStrokeRatioPercent, Offset = r.Offset,
            Style = r.Style, Ending = r.Ending, DrawTriangles = r.DrawTriangles, AutoOrient = r.AutoOrient,
            Is3D = r.Is3D, BuildBoundary = r.BuildBoundary, StartDistance = r.StartDistance,
            EndDistance = r.EndDistance, MaxPrimitiveBudget = r.MaxPrimitiveBudget,
            Perpendicular = r.Perpendicular, TaperBaseWidthPercent = r.TaperBaseWidthPercent,
            SkipOverlappingStrokes = r.SkipOverlappingStrokes,
            SimplifyStepFraction = r.SimplifyStepFraction,
            Adjustments = (r.Adjustments ?? new List<AdjustedRange>()).Select(ReproAdjustedRange.From).ToList()
        };

        /// <summary>
        /// The arguments are positional, so their order must follow the SlopeRequest constructor. A
        /// new request property must be added both here and in From for a replay to keep it.
        /// </summary>
        public SlopeRequest ToSlopeRequest() => new SlopeRequest(
            Step, ShortStrokeRatioPercent, Offset, Style, Ending, DrawTriangles, AutoOrient,
            Is3D, BuildBoundary, StartDistance, EndDistance,
            Adjustments.Select(a => a.ToAdjustedRange()).ToList(),
            MaxPrimitiveBudget, Perpendicular, TaperBaseWidthPercent, SkipOverlappingStrokes,
            SimplifyStepFraction);
    }
}
