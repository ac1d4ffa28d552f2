using System.Collections.Generic;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using SmartSlopeGenerator.Engine;
using Gi = Gssoft.Gscad.GraphicsInterface;

namespace SmartSlopeGenerator.Cad
{
    /// <summary>
    /// The transient preview of a slope while its mapping is refined: one line from crest to toe per sample,
    /// held by the TransientManager like the stationing guide.
    /// </summary>
    internal sealed class PreviewOverlay
    {
        private readonly List<Line> _lines = new List<Line>();

        /// <summary>Replaces what is shown with the samples of <paramref name="request"/>; an invalid request shows nothing.</summary>
        public void Show(Document doc, SlopeRequest request, ISampledCurve crest, ISampledCurve toe)
        {
            Clear(doc);
            if (!SlopeRequestValidator.Validate(request).IsValid) return;

            foreach (StationSample s in SlopeEngine.SolveSamples(request, crest, toe))
            {
                // In 2D mode the preview is flattened, as the jig's preview and the drawn strokes are.
                Pt3 c = request.Is3D ? s.Crest3D : new Pt3(s.Crest3D.X, s.Crest3D.Y, 0);
                Pt3 t = request.Is3D ? s.Toe3D : new Pt3(s.Toe3D.X, s.Toe3D.Y, 0);
                var line = new Line(GeoBridge.ToCad(c), GeoBridge.ToCad(t));
                Gi.TransientManager.CurrentTransientManager.AddTransient(line, Gi.TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
                _lines.Add(line);
            }
        }

        /// <summary>Erases whatever is shown; nothing happens when nothing is.</summary>
        public void Clear(Document doc)
        {
            if (_lines.Count == 0) return;
            try
            {
                foreach (Line line in _lines)
                {
                    Gi.TransientManager.CurrentTransientManager.EraseTransient(line, new IntegerCollection());
                    line.Dispose();
                }
            }
            catch (Gssoft.Gscad.Runtime.Exception x)
            {
                doc.Editor.WriteMessage($"\n[!] Could not remove the slope preview ({x.ErrorStatus}). It is display-only — run REGEN to clear it.");
            }
            _lines.Clear();
        }
    }
}
