// Stand-in, for the tests only, for the two WPF types that src/Engine.cs and
// src/EngineInterface.cs use: System.Windows.Media.Color and Colors, since WPF's assemblies
// don't load on Linux. Only the members those files use; the program builds against the real WPF.
namespace System.Windows.Media
{
    /// <summary>
    /// An opaque colour given by its red, green and blue parts.
    /// </summary>
    public struct Color
    {
        public byte R, G, B;
    }

    /// <summary>
    /// The named colours of src/Engine.cs, with their real RGB values.
    /// </summary>
    public static class Colors
    {
        public static Color Blue { get { return (FromRgb(0x00, 0x00, 0xFF)); } }
        public static Color Red { get { return (FromRgb(0xFF, 0x00, 0x00)); } }
        public static Color Yellow { get { return (FromRgb(0xFF, 0xFF, 0x00)); } }
        public static Color Lime { get { return (FromRgb(0x00, 0xFF, 0x00)); } }
        public static Color Cyan { get { return (FromRgb(0x00, 0xFF, 0xFF)); } }
        public static Color Magenta { get { return (FromRgb(0xFF, 0x00, 0xFF)); } }
        public static Color Gold { get { return (FromRgb(0xFF, 0xD7, 0x00)); } }
        public static Color LightGreen { get { return (FromRgb(0x90, 0xEE, 0x90)); } }
        public static Color DeepSkyBlue { get { return (FromRgb(0x00, 0xBF, 0xFF)); } }
        public static Color White { get { return (FromRgb(0xFF, 0xFF, 0xFF)); } }
        public static Color Orange { get { return (FromRgb(0xFF, 0xA5, 0x00)); } }
        public static Color SpringGreen { get { return (FromRgb(0x00, 0xFF, 0x7F)); } }
        public static Color CornflowerBlue { get { return (FromRgb(0x64, 0x95, 0xED)); } }
        public static Color HotPink { get { return (FromRgb(0xFF, 0x69, 0xB4)); } }

        private static Color FromRgb(byte r, byte g, byte b)
        {
            Color color;
            color.R = r;
            color.G = g;
            color.B = b;
            return (color);
        }
    }
}
