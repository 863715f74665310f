/*
 * Fixed colours for message text and backgrounds, as success and error fore/back pairs plus a few
 * single colours. They are static readonly fields rather than constants because Color is a struct,
 * which C# cannot declare const.
 */
using System.Drawing;

namespace Obtedex.EncoreBasic.Infrastructure.Utilities
{
    /// <summary>
    /// The colours of Encore Basic's messages.
    /// </summary>
    public static class EncoreBasicColor
    {
        public static readonly Color SuccessForeColor = Color.DarkGreen;
        public static readonly Color SuccessBackColor = Color.Honeydew;
        public static readonly Color ErrorForeColor = Color.DarkRed;
        public static readonly Color ErrorBackColor = Color.MistyRose;
        public static readonly Color InfoText = SystemColors.ControlText;
        public static readonly Color TransparentColor = Color.Transparent;
        public static readonly Color Midnight = Color.MidnightBlue;
        public static readonly Color Solstice = Color.LightGoldenrodYellow;
    }
}
