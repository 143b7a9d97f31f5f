/*
 * Blends two brushes for the scales' brush palette: solid brushes blend their colours; any other
 * pair gives the nearer of the two brushes.
 */
using System.Windows.Media;

namespace Infragistics.Common.Util
{
    public static class BrushUtil
    {
        public static Brush FromInterpolation(Brush from, double t, Brush to)
        {
            var solidFrom = from as SolidColorBrush;
            var solidTo = to as SolidColorBrush;
            if (solidFrom != null && solidTo != null)
                return new SolidColorBrush(ColorUtil.FromARGBInterpolation(solidFrom.Color, t, solidTo.Color));

            return t < 0.5 ? from : to;
        }
    }
}
