// Stand-in for the CAD host's ribbon API: plain classes; only the properties set with WPF values are WPF-typed.
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

#pragma warning disable CS0067
namespace Gssoft.Windows
{
    public static class ComponentManager
    {
        /// <summary>The host's ribbon; it has no tabs until a plug-in adds some.</summary>
        public static RibbonControl? Ribbon { get; } = new RibbonControl();

        /// <summary>
        /// Nothing in this stub ever raises this event, so a handler waiting on it never runs; the
        /// host raises it as its ribbon items are initialized.
        /// </summary>
        public static event EventHandler<RibbonItemEventArgs>? ItemInitialized;
    }

    public sealed class RibbonItemEventArgs : EventArgs { }

    public sealed class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }

    public sealed class RibbonTab
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public bool IsAnonymous { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public sealed class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public class RibbonItem
    {
        public string? Id { get; set; }
    }

    public sealed class RibbonPanelSource : RibbonItem
    {
        public string? Title { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public enum RibbonItemSize { Standard, Large }

    public sealed class RibbonButton : RibbonItem
    {
        public string? Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public Orientation Orientation { get; set; }
        public ImageSource? LargeImage { get; set; }
        public ImageSource? Image { get; set; }
        public ICommand? CommandHandler { get; set; }
        public object? ToolTip { get; set; }
        public Uri? HelpSource { get; set; }
    }

    public sealed class RibbonToolTip
    {
        public string? Title { get; set; }
        public object? Content { get; set; }
        public object? ExpandedContent { get; set; }
    }
}
