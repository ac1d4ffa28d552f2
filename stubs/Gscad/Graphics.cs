// Stand-in for the CAD host's .NET API (transient graphics, jig drawing and undo marks).
namespace Gssoft.Gscad.GraphicsInterface
{
    public abstract class Drawable : IDisposable
    {
        public virtual void Dispose() { }
    }

    public enum TransientDrawingMode { DirectShortTerm, Main, Highlight, DirectTopmost }

    /// <summary>Keeps what is added until it is erased.</summary>
    public sealed class TransientManager
    {
        private readonly List<Drawable> _transients = new List<Drawable>();

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        public IReadOnlyList<Drawable> Transients => _transients;

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, Geometry.IntegerCollection viewportNumbers)
        {
            _transients.Add(drawable);
            return true;
        }

        public void UpdateTransient(Drawable drawable, Geometry.IntegerCollection viewportNumbers) { }

        public bool EraseTransient(Drawable drawable, Geometry.IntegerCollection viewportNumbers) => _transients.Remove(drawable);
    }

    public sealed class WorldGeometry
    {
        public bool Draw(Drawable drawable) => true;
    }

    public sealed class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }
}

namespace Gssoft.Gscad.Internal
{
    public static class Utils
    {
        /// <summary>The stand-in keeps no undo history, so the marks are accepted and nothing else.</summary>
        public static void SetUndoMark(bool begin) { }
    }
}
