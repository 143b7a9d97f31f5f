/*
 * Colour helpers of the scales: FromString reads a colour as XAML writes it ("Blue", "#FF0000",
 * "#80FF0000"), and FromARGBInterpolation blends two colours channel by channel.
 */
using System;
using System.Windows.Media;

namespace Infragistics.Common.Util
{
    public static class ColorUtil
    {
        public static Color FromString(string value)
        {
            return (Color)ColorConverter.ConvertFromString(value);
        }

        /// <summary>
        /// Each channel is blended by t: 0 gives the first colour, 1 the second.
        /// </summary>
        public static Color FromARGBInterpolation(Color from, double t, Color to)
        {
            return Color.FromArgb(
                Interpolate(from.A, t, to.A),
                Interpolate(from.R, t, to.R),
                Interpolate(from.G, t, to.G),
                Interpolate(from.B, t, to.B));
        }

        private static byte Interpolate(byte from, double t, byte to)
        {
            return (byte)Math.Round(from + t * (to - from));
        }
    }
}
