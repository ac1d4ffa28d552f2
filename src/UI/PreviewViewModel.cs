/*
 * Renders a live preview of slope hatching for a WPF canvas. Each Update stores the pattern inputs
 * and rebuilds two worlds: a flat scene in plan projection and a relief scene in true isometric
 * projection. In each world, a cut band and a fill band are solved through SlopeEngine and
 * combined with the road and guide lines as untransformed world shapes, and each world gets its
 * own fit to the canvas. Materialize turns the world at the current transition value into
 * PreviewShape objects and raises PropertyChanged for Shapes. Flipping the 3D flag animates that
 * value from 0 (plan) to 1 (isometric), blending paired shapes point by point, or snaps when the
 * worlds cannot be paired.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SmartSlopeGenerator.Engine;

namespace SmartSlopeGenerator.UI
{
    /// <summary>
    /// Shapes stays empty until the first Update, because only Rebuild fills the worlds and
    /// Materialize runs only from Rebuild or from a transition tick.
    /// </summary>
    public sealed class PreviewViewModel : INotifyPropertyChanged
    {
        // ===== Scene geometry =====

        private const double SceneWidth = 100;

        // The three-rail road template.
        private const double RoadEdgeTopY = 40;
        /// <summary>
        /// Midway between the two road edges (40 and 54), so the dashed centre line splits the road
        /// evenly.
        /// </summary>
        private const double CentreY = 47;
        private const double RoadEdgeBottomY = 54;
        /// <summary>
        /// Passed to PreviewTransforms.Fit as the margin kept around the fitted drawing.
        /// </summary>
        private const double CanvasMargin = 14;
        /// <summary>
        /// SetCanvasSize ignores a reported size when either side is below this.
        /// </summary>
        private const double MinCanvasSide = 40;

        // Cut band is ABOVE the road, fill band BELOW. The two plan bands are
        // mirrored across the road's centre line (y 47), so each band's
        // crest→toe gap is the same 22 units (cut 32−10, fill 84−62).
        private const double PlanCutCrestY = 10;
        private const double PlanCutToeY = 32;
        private const double PlanFillCrestY = 62;
        private const double PlanFillToeY = 84;

        // The relief scene uses the same bands with taller crest→toe spans.
        private const double ReliefCutCrestY = 4;
        /// <summary>
        /// The inner edges stay 13 units either side of the centre line (47−34 and 60−47), while
        /// the spans differ: 30 units for cut (34−4) and 34 for fill (94−60).
        /// </summary>
        private const double ReliefCutToeY = 34;
        private const double ReliefFillCrestY = 60;
        private const double ReliefFillToeY = 94;

        // Wave amplitudes of the cut crest and the fill toe.
        private const double CutGroundWaveY = 1;
        private const double FillGroundWaveY = 1.25;
        private const double GroundWaveCycles = 1;

        // How far the wavy curves reach beyond each side of the scene
        // (they span -10..110).
        private const double GroundOverrunWorldUnits = 10;

        // Elevation of the wavy curves and the amplitude of their z wave.
        private const double CutGroundZ = 16;
        /// <summary>
        /// Cut ground sits at z 16 and fill ground at z −14. Wavy puts this z wave 1.5 radians
        /// ahead of the y wave.
        /// </summary>
        private const double CutGroundZWave = 1.5;
        private const double FillGroundZ = -14;
        private const double FillGroundZWave = 1.5;

        // The preview's step and offset inputs are in metres; they are scaled
        // to world units before solving.
        private const double WorldUnitsPerMetre = 2;

        // The preview step range, so the pattern never gets too dense or too sparse.
        private const double PreviewMinStepMetres = 2;
        /// <summary>
        /// Clamp range used by ClampPreviewStep. For example, 1.5 m becomes 2 m (4 world units) and
        /// 10 m becomes 6 m (12 world units).
        /// </summary>
        private const double PreviewMaxStepMetres = 6;

        // ===== Scenes and palette (frozen once per process) =====

        private static readonly Scene PlanScene = BuildScene(PlanCutCrestY, PlanCutToeY,
            PlanFillCrestY, PlanFillToeY);

        /// <summary>
        /// Built once in static initialisers. BuildScene, Wavy and Straight read only constants, so
        /// the scenes do not depend on any instance state.
        /// </summary>
        private static readonly Scene ReliefScene = BuildScene(ReliefCutCrestY, ReliefCutToeY,
            ReliefFillCrestY, ReliefFillToeY);

        private static Scene BuildScene(double cutCrestY, double cutToeY, double fillCrestY,
            double fillToeY)
        {
            // Only the outer edges (cut crest, fill toe) are wavy and span −10..110. The inner
            // edges beside the road are straight lines from 0 to 100 at elevation 0. The phases
            // 0.6 and 2.4 keep the two wavy edges out of step.
            return new Scene(
                Wavy(cutCrestY, CutGroundWaveY, phase: 0.6, zBase: CutGroundZ, zAmplitude: CutGroundZWave),
                Straight(cutToeY),
                Straight(fillCrestY),
                Wavy(fillToeY, FillGroundWaveY, phase: 2.4, zBase: FillGroundZ, zAmplitude: FillGroundZWave),
                CutToeY: cutToeY, FillCrestY: fillCrestY);
        }

        private static Brush Frozen(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush cannot be changed afterwards, so every shape can share these palette
            // brushes.
            brush.Freeze();
            return brush;
        }

        private static readonly Brush Amber = Frozen(0xF2, 0xB6, 0x2C);
        private static readonly Brush Cyan = Frozen(0x33, 0xC1, 0xE8);
        /// <summary>
        /// WPF dash arrays count in multiples of the stroke thickness, so the ground guides
        /// alternate 6 on and 4 off.
        /// </summary>
        private static readonly DoubleCollection GroundDash = new DoubleCollection { 6, 4 };
        private static readonly DoubleCollection CentreDash = new DoubleCollection { 10, 6 };

        // ===== Inputs =====

        private double _step = 2;
        private double _ratioPercent = 50;
        private double _offset;
        private double _taperWidthPercent = 25;
        /// <summary>
        /// These defaults only stand until the first Update overwrites every field.
        /// </summary>
        private PatternStyle _style = PatternStyle.LongOneShort;
        private StrokeEnding _ending;
        private PerpendicularTo _perpendicular;
        private bool _triangles;
        private bool _autoOrient;
        private bool _is3D;
        private bool _background;
        private bool _skipOverlapping = true;
        private Brush _cutBrush = Brushes.Red;
        private Brush _fillBrush = Brushes.Green;
        private Brush _genericBrush = Brushes.Yellow;
        private Brush _hatchBrush = Brushes.Gray;
        /// <summary>
        /// Set by the first Update. Until then, SetCanvasSize only stores the size, and the first
        /// Update never animates because no earlier projection has been shown.
        /// </summary>
        private bool _hasInputs;

        // ===== Projection transition =====

        private const double TransitionMilliseconds = 350;
        /// <summary>
        /// 0 renders the plan world, 1 the isometric world, and anything between is a morph. Only
        /// OnTransitionTick writes it.
        /// </summary>
        private double _transitionT;
        /// <summary>
        /// Recomputed on every Rebuild. When false, projection changes snap instead of animating.
        /// </summary>
        private bool _morphable;
        private readonly TransitionDriver _driver;

        // ===== Observable surface =====

        public IReadOnlyList<PreviewShape> Shapes { get; private set; } = System.Array.Empty<PreviewShape>();

        /// <summary>Clamps the preview step to 2–6 m.</summary>
        public static double ClampPreviewStep(double stepMetres)
        {
            // For example, 1 gives 2, 4.5 stays 4.5, and 9 gives 6.
            return System.Math.Max(PreviewMinStepMetres, System.Math.Min(PreviewMaxStepMetres, stepMetres));
        }

        // ===== Scene selection =====
        // Plan is the flat plan projection (0), Isometric the true isometric
        // projection of the relief scene (1).

        public PreviewViewModel()
        {
            // Every change of the driver's T, whether an animation frame or a snap, comes back
            // through OnTransitionTick, which stores the value and rerenders.
            _driver = new TransitionDriver(OnTransitionTick);
        }

        /// <summary>
        /// Raised only for Shapes, once per Materialize.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public void Update(
            double stepMetres, double ratioPercent, double offsetMetres, double taperWidthPercent,
            PatternStyle style, StrokeEnding ending, PerpendicularTo perpendicular,
            bool triangles, bool autoOrient, bool is3D, bool background, bool skipOverlapping,
            Brush cutBrush, Brush fillBrush, Brush genericBrush, Brush hatchBrush)
        {
            // Computed before _is3D is overwritten: it is true only when a previous Update exists
            // and the 3D flag changed. A first call with is3D true therefore snaps straight to 1.
            bool flippedVisible = _hasInputs && _is3D != is3D;

            _step = stepMetres;
            _ratioPercent = ratioPercent;
            _offset = offsetMetres;
            _taperWidthPercent = taperWidthPercent;
            _style = style;
            _ending = ending;
            _perpendicular = perpendicular;
            _triangles = triangles;
            _autoOrient = autoOrient;
            _is3D = is3D;
            _background = background;
            _skipOverlapping = skipOverlapping;
            _cutBrush = cutBrush;
            _fillBrush = fillBrush;
            _genericBrush = genericBrush;
            _hatchBrush = hatchBrush;
            _hasInputs = true;

            // Rebuilds first, so any transition started next blends the freshly built worlds.
            Rebuild();
            SetProjectionTarget(is3D ? 1.0 : 0.0, animate: flippedVisible);
        }

        /// <summary>
        /// The canvas's real laid-out size. Until it is known the initial
        /// 620×290 is used; once set, the scenes are rebuilt to fit the room
        /// that is really there.
        /// </summary>
        public void SetCanvasSize(double width, double height)
        {
            // Until the canvas is laid out, the fallback size stays in place.
            if (width < MinCanvasSide || height < MinCanvasSide) return;  // not yet rendered — keep fallback size
            _canvasW = width;
            _canvasH = height;
            // Before the first Update, the new size is only stored and used by the first Rebuild.
            if (_hasInputs) Rebuild();
        }

        // ------------------------------------------------------------------
        // Layout.
        //
        // A `Rebuild` always produces BOTH a flat-plan world and a
        // true-isometric world, each fitted independently to the canvas.
        // The projection animation then tweens between the two.
        // ------------------------------------------------------------------

        private double _canvasW = 620;
        /// <summary>
        /// Fallback canvas size until SetCanvasSize reports a real one.
        /// </summary>
        private double _canvasH = 290;

        /// <summary>
        /// Placeholders. The first Rebuild replaces the worlds and fits.
        /// </summary>
        private List<WorldShape> _planWorld = new List<WorldShape>();
        private List<WorldShape> _isoWorld = new List<WorldShape>();
        private FitTransform _planFit = new FitTransform(1, 0, 0);
        private FitTransform _isoFit = new FitTransform(1, 0, 0);

        /// <summary>
        /// The order matters: each fit is computed from its finished world, and pairing is checked
        /// before rendering, so Materialize never morphs worlds that do not pair.
        /// </summary>
        private void Rebuild()
        {
            _planWorld = BuildWorld(iso: false);
            _isoWorld = BuildWorld(iso: true);
            _planFit = ComputeFit(_planWorld);
            _isoFit = ComputeFit(_isoWorld);
            _morphable = AreMorphPaired(_planWorld, _isoWorld);
            // Unpaired worlds cannot be blended, so an animation still running lands on its target.
            if (!_morphable && _driver.IsAnimating) _driver.Snap(_driver.Target);
            // This renders at the current _transitionT, so a rebuild during an animation keeps the
            // in-between frame instead of jumping while the worlds stay paired.
            Materialize();
        }

        /// <summary>One scene's world, projected by <paramref name="iso"/> and UN-fitted.</summary>
        private List<WorldShape> BuildWorld(bool iso)
        {
            // ProjectFlat puts road and band-edge points at elevation 0 before projecting.
            Pt2 Project(Pt3 p) => iso ? PreviewTransforms.TrueIsometric(p) : PreviewTransforms.PlanProjection(p);
            Pt2 ProjectFlat(Pt2 p) => Project(new Pt3(p.X, p.Y, 0));

            List<WorldShape> world = new List<WorldShape>();

            // The relief scene is only ever projected isometrically and the plan scene only in
            // plan.
            Scene scene = iso ? ReliefScene : PlanScene;

            // The iso flag is also passed as the solve's Is3D, so only the relief bands are solved
            // in 3D.
            SlopeResult cut = SolveBand(scene.CutCrest, scene.CutToe, iso);
            SlopeResult fill = SolveBand(scene.FillCrest, scene.FillToe, iso);

            // Boundaries are added first, so their hatch fills come earliest in Shapes. A boundary
            // with two or fewer points adds nothing, which can make the two worlds differ in
            // length.
            if (_background)
            {
                AddBoundary(world, cut.Boundary, Project);
                AddBoundary(world, fill.Boundary, Project);
            }

            // Ground guides and band edges are drawn before the strokes:
            // cut above the road, fill below.
            world.Add(GroundGuide(scene.CutCrest, Project));
            // Cyan line along the cut toe, at the road side of the cut band.
            world.Add(new WLine(ProjectFlat(new Pt2(0, scene.CutToeY)), ProjectFlat(new Pt2(SceneWidth, scene.CutToeY)),
                Cyan, 2.0, null));

            // The road: two edges and a dashed centre line.
            world.Add(new WLine(ProjectFlat(new Pt2(0, RoadEdgeTopY)), ProjectFlat(new Pt2(SceneWidth, RoadEdgeTopY)),
                Amber, 2.0, null));
            // The centre line is the only dashed road line, 1.5 thick against 2.0 for the edges.
            world.Add(new WLine(ProjectFlat(new Pt2(0, CentreY)), ProjectFlat(new Pt2(SceneWidth, CentreY)),
                Amber, 1.5, CentreDash));
            world.Add(new WLine(ProjectFlat(new Pt2(0, RoadEdgeBottomY)), ProjectFlat(new Pt2(SceneWidth, RoadEdgeBottomY)),
                Amber, 2.0, null));
            // Cyan line along the fill crest, at the road side of the fill band.
            world.Add(new WLine(ProjectFlat(new Pt2(0, scene.FillCrestY)), ProjectFlat(new Pt2(SceneWidth, scene.FillCrestY)),
                Cyan, 2.0, null));
            world.Add(GroundGuide(scene.FillToe, Project));

            // With auto orientation the cut and fill brushes apply; otherwise the generic one.
            Brush cutBrush = _autoOrient ? _cutBrush : _genericBrush;
            Brush fillBrush = _autoOrient ? _fillBrush : _genericBrush;

            // Strokes come last. Their count depends on each scene's own solve, so plan and relief
            // worlds can differ in size, and AreMorphPaired detects that.
            AddPrimitives(world, cut.Primitives, cutBrush, Project);
            AddPrimitives(world, fill.Primitives, fillBrush, Project);

            return world;
        }

        /// <summary>Min/max over every ENDPOINT in the pre-transform world.</summary>
        private FitTransform ComputeFit(List<WorldShape> world)
        {
            // BuildWorld always adds the road lines and guides, so at least seven shapes exist and
            // these sentinels are always replaced by real bounds.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

            void Grow(Pt2 p)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            foreach (WorldShape ws in world)
            {
                switch (ws)
                {
                    case WLine l:
                        Grow(l.A);
                        Grow(l.B);
                        break;
                    case WPoly g:
                        foreach (Pt2 p in g.Points) Grow(p);
                        break;
                    // A circle contributes its bounding square, using the stored radius as is.
                    case WCircle c:
                        Grow(new Pt2(c.Center.X - c.Radius, c.Center.Y - c.Radius));
                        Grow(new Pt2(c.Center.X + c.Radius, c.Center.Y + c.Radius));
                        break;
                }
            }

            // PreviewTransforms.Fit maps this box onto the current canvas size with CanvasMargin.
            return PreviewTransforms.Fit(minX, minY, maxX, maxY, _canvasW, _canvasH, CanvasMargin);
        }

        // ------------------------------------------------------------------
        // Rendering: WorldShape polylines + FitTransform -> UI Shapes
        // ------------------------------------------------------------------

        private void Materialize()
        {
            double t = _transitionT;
            IReadOnlyList<PreviewShape> shapes;
            // The end values render a single world exactly, even when the worlds are unpaired.
            // Only values strictly between 0 and 1 take the morph path.
            if (t <= 0.0)
            {
                shapes = RenderWorld(_planWorld, _planFit);
            }
            else if (t >= 1.0)
            {
                shapes = RenderWorld(_isoWorld, _isoFit);
            }
            else
            {
                shapes = RenderMorph(t);
            }

            // A new list is assigned each time, and the event is raised even when nothing changed.
            Shapes = shapes;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Shapes)));
        }

        private static List<PreviewShape> RenderWorld(List<WorldShape> world, FitTransform fit)
        {
            List<PreviewShape> shapes = new List<PreviewShape>(world.Count);
            foreach (WorldShape ws in world)
            {
                switch (ws)
                {
                    case WLine l:
                        Pt2 a = fit.Apply(l.A);
                        Pt2 b = fit.Apply(l.B);
                        // PreviewLine takes no dash pattern, so a dashed line becomes a two-point
                        // PreviewPolyline.
                        if (l.Dash != null)
                        {
                            shapes.Add(new PreviewPolyline(
                                new PointCollection { new System.Windows.Point(a.X, a.Y), new System.Windows.Point(b.X, b.Y) },
                                l.Stroke, l.Thickness, l.Dash));
                        }
                        else
                        {
                            shapes.Add(new PreviewLine(a.X, a.Y, b.X, b.Y, l.Stroke, l.Thickness));
                        }
                        break;

                    case WPoly g:
                        PointCollection pts = new PointCollection();
                        foreach (Pt2 p in g.Points)
                        {
                            Pt2 fp = fit.Apply(p);
                            pts.Add(new System.Windows.Point(fp.X, fp.Y));
                        }
                        if (g.Closed)
                        {
                            shapes.Add(new PreviewPolygon(pts, g.Fill, g.Stroke, g.Opacity));
                        }
                        else
                        {
                            // An open polyline with no stroke falls back to Amber. GroundGuide
                            // already passes Amber.
                            shapes.Add(new PreviewPolyline(pts, g.Stroke ?? Amber, g.Thickness, g.Dash));
                        }
                        break;

                    case WCircle c:
                        Pt2 center = fit.Apply(c.Center);
                        // The radius is scaled by the fit but never drawn below 1.2. For example,
                        // radius 0.5 at scale 2 gives 1.0, which is drawn as 1.2.
                        shapes.Add(new PreviewCircle(new System.Windows.Point(center.X, center.Y),
                            System.Math.Max(c.Radius * fit.Scale, 1.2), c.Fill));
                        break;
                }
            }
            return shapes;
        }

        /// <summary>
        /// Intermediate projection frame: lerp each shape's points between the
        /// TWO worlds, then apply the lerped fit to the lerped point. Shapes whose
        /// kinds differ between the worlds are skipped.
        /// </summary>
        private List<PreviewShape> RenderMorph(double t)
        {
            // Points are blended in world space and then mapped through the blended fit. At t 0.5,
            // each point lands at the midpoint of its plan and iso positions, under a fit halfway
            // between the two.
            FitTransform fit = PreviewTransforms.Lerp(_planFit, _isoFit, t);
            List<PreviewShape> shapes = new List<PreviewShape>(_planWorld.Count);

            // Iterates the plan count and indexes _isoWorld with the same index, so it relies on
            // the equal counts that AreMorphPaired checks.
            for (int i = 0; i < _planWorld.Count; i++)
            {
                switch (_planWorld[i])
                {
                    // Styling (stroke, thickness, dash) always comes from the plan shape. Only the
                    // geometry is blended.
                    case WLine lp when _isoWorld[i] is WLine li:
                        Pt2 a = fit.Apply(PreviewTransforms.Lerp(lp.A, li.A, t));
                        Pt2 b = fit.Apply(PreviewTransforms.Lerp(lp.B, li.B, t));
                        if (lp.Dash != null)
                        {
                            shapes.Add(new PreviewPolyline(
                                new PointCollection { new System.Windows.Point(a.X, a.Y), new System.Windows.Point(b.X, b.Y) },
                                lp.Stroke, lp.Thickness, lp.Dash));
                        }
                        else
                        {
                            shapes.Add(new PreviewLine(a.X, a.Y, b.X, b.Y, lp.Stroke, lp.Thickness));
                        }
                        break;

                    case WPoly gp when _isoWorld[i] is WPoly gi:
                        PointCollection pts = new PointCollection();
                        for (int j = 0; j < gp.Points.Count; j++)
                        {
                            // Uses the plan polygon's point count for both, relying on the equal
                            // counts checked by AreMorphPaired.
                            Pt2 fp = fit.Apply(PreviewTransforms.Lerp(gp.Points[j], gi.Points[j], t));
                            pts.Add(new System.Windows.Point(fp.X, fp.Y));
                        }
                        if (gp.Closed)
                        {
                            shapes.Add(new PreviewPolygon(pts, gp.Fill, gp.Stroke, gp.Opacity));
                        }
                        else
                        {
                            shapes.Add(new PreviewPolyline(pts, gp.Stroke ?? Amber, gp.Thickness, gp.Dash));
                        }
                        break;

                    case WCircle cp when _isoWorld[i] is WCircle ci:
                        Pt2 center = fit.Apply(PreviewTransforms.Lerp(cp.Center, ci.Center, t));
                        // Radii blend linearly before scaling. For example, 2 and 4 at t 0.25 give
                        // 2.5, times fit.Scale, with the same 1.2 floor.
                        double radius = ((1.0 - t) * cp.Radius + t * ci.Radius) * fit.Scale;
                        shapes.Add(new PreviewCircle(new System.Windows.Point(center.X, center.Y),
                            System.Math.Max(radius, 1.2), cp.Fill));
                        break;
                }
            }

            return shapes;
        }

        /// <summary>True when both worlds hold the same shape kinds in the same order (polygons with equal point counts).</summary>
        private static bool AreMorphPaired(List<WorldShape> plan, List<WorldShape> iso)
        {
            // Brushes, dashes and thicknesses are not compared. Only the count, the kinds and the
            // polygon point counts decide pairing.
            if (plan.Count != iso.Count) return false;

            for (int i = 0; i < plan.Count; i++)
            {
                switch (plan[i])
                {
                    case WLine _:
                        if (!(iso[i] is WLine)) return false;
                        break;
                    case WCircle _:
                        if (!(iso[i] is WCircle)) return false;
                        break;
                    case WPoly p:
                        // Lines and circles pair by kind alone, but polygons also need equal point
                        // counts, since RenderMorph blends them point by point.
                        if (!(iso[i] is WPoly q) || p.Points.Count != q.Points.Count) return false;
                        break;
                }
            }

            return true;
        }

        // ------------------------------------------------------------------
        // Projection transition
        // ------------------------------------------------------------------

        private void SetProjectionTarget(double target, bool animate)
        {
            // When an animation is already heading to the same target, repeated Updates let it run
            // instead of restarting it.
            if (_morphable && _driver.IsAnimating && _driver.Target == target) return;

            // Animates only when the caller asked for it and the worlds can be blended. Otherwise
            // the code falls through to a snap.
            if (animate && _morphable)
            {
                _driver.AnimateTo(target);
                return;
            }

            // Snapping is skipped when T already equals the target and nothing is running, because
            // the driver's callback fires only on a value change anyway.
            if (_transitionT != target || _driver.IsAnimating)
            {
                _driver.Snap(target);
            }
        }

        private void OnTransitionTick(double t)
        {
            // Runs from the dependency-property callback on every animation frame and on each snap
            // that changes the effective value.
            _transitionT = t;
            Materialize();
        }

        // ------------------------------------------------------------------
        // Solving
        // ------------------------------------------------------------------

        /// <summary>
        /// Both scenes (and both projections) route through
        /// <see cref="SlopeEngine.Solve"/>. A request that fails validation
        /// yields an empty band.
        /// </summary>
        private SlopeResult SolveBand(ISampledCurve crest, ISampledCurve toe, bool is3D)
        {
            // The step and offset are scaled from metres to world units.
            double step = ClampPreviewStep(_step) * WorldUnitsPerMetre;

            // StartDistance is 0 and EndDistance is the whole length of the toe (TopLine) or
            // otherwise of the crest, so the entire chosen curve is covered.
            double alongLength = _perpendicular == PerpendicularTo.TopLine
                ? toe.Length
                : crest.Length;

            // Offset is scaled like the step: 1 m becomes 2 world units. The ratio and taper
            // percentages pass through unchanged.
            SlopeRequest request = new SlopeRequest(
                Step: step,
                ShortStrokeRatioPercent: _ratioPercent,
                Offset: _offset * WorldUnitsPerMetre,
                Style: _style,
                Ending: _ending,
                DrawTriangles: _triangles,
                AutoOrient: false,        // colours are applied by the host, not the engine
                Is3D: is3D,
                BuildBoundary: _background,
                StartDistance: 0,
                EndDistance: alongLength,
                Adjustments: null,
                MaxPrimitiveBudget: 20000,
                Perpendicular: _perpendicular,
                TaperBaseWidthPercent: _taperWidthPercent,
                SkipOverlappingStrokes: _skipOverlapping,
                SimplifyStepFraction: CurveSimplifier.DefaultStepFraction);

            // An invalid request yields empty primitives and an empty boundary. That band then
            // shows only its guide lines, and AddBoundary skips it.
            if (!SlopeRequestValidator.Validate(request).IsValid)
            {
                return new SlopeResult(new SlopePrimitive[0], new Pt3[0],
                    new SlopeDiagnostics(0, 0, 0, false));
            }

            return SlopeEngine.Solve(request, crest, toe);
        }

        // ------------------------------------------------------------------
        // World-space decomposition (engine primitives -> typed line/triangle/circle)
        // ------------------------------------------------------------------

        private void AddPrimitives(List<WorldShape> world, IReadOnlyList<SlopePrimitive> primitives,
            Brush brush, System.Func<Pt3, Pt2> map)
        {
            // Lines and ticks both become solid 1.6-thick lines. Triangles become closed, fully
            // opaque polygons with no stroke. Circles keep their radius unprojected, and other
            // primitive kinds add nothing.
            foreach (SlopePrimitive prim in primitives)
            {
                switch (prim)
                {
                    case LineDef line:
                        world.Add(new WLine(map(line.Start), map(line.End), brush, 1.6, null));
                        break;
                    case TriangleDef tri:
                        world.Add(new WPoly(new List<Pt2> { map(tri.BaseA), map(tri.BaseB), map(tri.Apex) },
                            brush, null, 0, 1.0, true, null));
                        break;
                    case CircleDef circle:
                        world.Add(new WCircle(map(circle.Center), circle.Radius, brush));
                        break;
                    case TickDef tick:
                        world.Add(new WLine(map(tick.Start), map(tick.End), brush, 1.6, null));
                        break;
                }
            }
        }

        /// <summary>A band's background boundary, filled with the hatch brush.</summary>
        private void AddBoundary(List<WorldShape> world, IReadOnlyList<Pt3> boundary, System.Func<Pt3, Pt2> map)
        {
            // Two or fewer points enclose no area, so no polygon is added.
            if (boundary.Count <= 2) return;

            List<Pt2> pts = new List<Pt2>(boundary.Count);
            foreach (Pt3 b in boundary) pts.Add(map(b));

            // Closed and drawn at opacity 0.35, so the strokes remain visible over the hatch.
            world.Add(new WPoly(pts, _hatchBrush, null, 0, 0.35, true, null));
        }

        /// <summary>
        /// A dashed guide traced along the curve, each sample lifted back onto
        /// its source elevation.
        /// </summary>
        private static WPoly GroundGuide(PolylineSampledCurve curve, System.Func<Pt3, Pt2> map)
        {
            const int steps = 60;
            List<Pt2> pts = new List<Pt2>();
            // This samples every 1/60 of the curve length, always 61 points, so plan and relief
            // guides pair in AreMorphPaired.
            for (int i = 0; i <= steps; i++)
            {
                pts.Add(map(curve.ElevateToSource(curve.PointAtDistance(curve.Length * i / steps))));
            }
            // Open, dashed, 2 thick and with no fill, so it renders as a PreviewPolyline.
            return new WPoly(pts, null, Amber, 2, 1.0, false, GroundDash);
        }

        // ------------------------------------------------------------------
        // Scene content
        // ------------------------------------------------------------------

        /// <summary>One sine cycle across the scene, with a phase-shifted z wave beneath it.</summary>
        private static PolylineSampledCurve Wavy(double baseY, double amplitude, double phase,
            double zBase, double zAmplitude)
        {
            // 16 segments give 17 points, spaced every 7.5 units from x −10 to 110. The sine
            // period equals SceneWidth (100). For example, i 8 gives x 50 and y = baseY +
            // amplitude·sin(π + phase).
            const int segments = 16;
            List<Pt3> points = new List<Pt3>();
            for (int i = 0; i <= segments; i++)
            {
                double x = -GroundOverrunWorldUnits + (SceneWidth + 2 * GroundOverrunWorldUnits) * i / segments;
                double y = baseY + amplitude * System.Math.Sin(2 * System.Math.PI * x / SceneWidth + phase);
                double z = zBase + zAmplitude * System.Math.Sin(2 * System.Math.PI * x / SceneWidth + phase + 1.5);
                points.Add(new Pt3(x, y, z));
            }
            return new PolylineSampledCurve(false, points.ToArray());
        }

        /// <summary>
        /// A two-point line from x 0 to 100 at elevation 0, 100 units long.
        /// </summary>
        private static PolylineSampledCurve Straight(double y)
        {
            return new PolylineSampledCurve(false,
                new Pt3(0, y, 0),
                new Pt3(SceneWidth, y, 0));
        }

        // ------------------------------------------------------------------
        // Types
        // ------------------------------------------------------------------

        private sealed record Scene(
            PolylineSampledCurve CutCrest,
            PolylineSampledCurve CutToe,
            PolylineSampledCurve FillCrest,
            PolylineSampledCurve FillToe,
            double CutToeY,
            double FillCrestY);

        /// <summary>
        /// A shape in untransformed world coordinates. The fit or blend is applied only when
        /// rendering.
        /// </summary>
        private abstract record WorldShape;

        /// <summary>
        /// A null Dash means a solid line, rendered as PreviewLine.
        /// </summary>
        private sealed record WLine(Pt2 A, Pt2 B, Brush Stroke, double Thickness, DoubleCollection Dash) : WorldShape;

        /// <summary>
        /// Closed selects a filled PreviewPolygon; otherwise the shape is rendered as an open
        /// PreviewPolyline.
        /// </summary>
        private sealed record WPoly(List<Pt2> Points, Brush Fill, Brush Stroke, double Thickness, double Opacity,
            bool Closed, DoubleCollection Dash) : WorldShape;

        /// <summary>
        /// Radius is in world units. Rendering multiplies it by the fit scale.
        /// </summary>
        private sealed record WCircle(Pt2 Center, double Radius, Brush Fill) : WorldShape;

        /// <summary>Animates the projection parameter T and reports every change.</summary>
        private sealed class TransitionDriver : UIElement
        {
            /// <summary>
            /// The change callback forwards each new effective value of T to the owner's tick,
            /// whether it comes from an animation frame or from SetValue.
            /// </summary>
            public static readonly DependencyProperty TProperty = DependencyProperty.Register(
                nameof(T), typeof(double), typeof(TransitionDriver),
                new PropertyMetadata(0.0, (d, e) => ((TransitionDriver)d)._tick((double)e.NewValue)));

            private readonly System.Action<double> _tick;

            public TransitionDriver(System.Action<double> tick)
            {
                _tick = tick;
            }

            public double T => (double)GetValue(TProperty);

            public bool IsAnimating { get; private set; }

            public double Target { get; private set; }

            /// <summary>
            /// SetValue sets the base value, and removing the animation afterwards makes that base
            /// value effective, so the tick fires whenever the visible value changes.
            /// </summary>
            public void Snap(double value)
            {
                Target = value;
                SetValue(TProperty, value);
                BeginAnimation(TProperty, null);
                IsAnimating = false;
            }

            /// <summary>
            /// A DoubleAnimation with only a target starts from the current effective value, so
            /// retargeting mid-flight continues from the in-between frame.
            /// </summary>
            public void AnimateTo(double target)
            {
                Target = target;
                IsAnimating = true;

                DoubleAnimation animation = new DoubleAnimation(target,
                    new Duration(System.TimeSpan.FromMilliseconds(TransitionMilliseconds)))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };
                // On completion, the target becomes the plain base value and the held animation is
                // removed, so later SetValue calls take effect directly.
                animation.Completed += (s, e) =>
                {
                    SetValue(TProperty, target);
                    BeginAnimation(TProperty, null);
                    IsAnimating = false;
                };

                BeginAnimation(TProperty, animation);
            }
        }
    }
}
