// Stand-in for the CAD host's .NET API (colours and the colour dialog).
using System.Windows.Forms;

namespace Gssoft.Gscad.Colors
{
    /// <summary>
    /// Builds colours from RGB or a colour index and keeps the method, index and RGB. The host
    /// gives every index its own palette RGB, but here any index outside 1 to 7 comes out grey.
    /// </summary>
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195 }

    public sealed class Color
    {
        private Color(ColorMethod method, short index, System.Drawing.Color value)
        {
            ColorMethod = method;
            ColorIndex = index;
            ColorValue = value;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public System.Drawing.Color ColorValue { get; }
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;

        public static Color FromRgb(byte r, byte g, byte b) =>
            new Color(ColorMethod.ByColor, 0, System.Drawing.Color.FromArgb(r, g, b));

        /// <summary>Index 256 is ByLayer and 0 ByBlock; 1-7 carry their named RGB, others grey.</summary>
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (index == 256) method = ColorMethod.ByLayer;
            else if (index == 0) method = ColorMethod.ByBlock;
            return new Color(method, index, AciRgb(index));
        }

        private static System.Drawing.Color AciRgb(short index) => index switch
        {
            1 => System.Drawing.Color.FromArgb(255, 0, 0),
            2 => System.Drawing.Color.FromArgb(255, 255, 0),
            3 => System.Drawing.Color.FromArgb(0, 255, 0),
            4 => System.Drawing.Color.FromArgb(0, 255, 255),
            5 => System.Drawing.Color.FromArgb(0, 0, 255),
            6 => System.Drawing.Color.FromArgb(255, 0, 255),
            7 => System.Drawing.Color.FromArgb(255, 255, 255),
            _ => System.Drawing.Color.FromArgb(128, 128, 128),
        };
    }
}

namespace Gssoft.Gscad.Windows
{
    /// <summary>The host's colour dialog; this stand-in has no screen, so it is always cancelled.</summary>
    public sealed class ColorDialog
    {
        public Gssoft.Gscad.Colors.Color? Color { get; set; }

        public DialogResult ShowDialog() => DialogResult.Cancel;
    }
}
