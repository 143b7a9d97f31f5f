/*
 * Extension methods convert between WPF's System.Windows.Media.Color and GDI+'s
 * System.Drawing.Color by copying the alpha, red, green and blue bytes, and can wrap a color in a
 * new GDI+ SolidBrush.
 */
namespace System.Windows.Media
{
	public static class ColorEx
	{
		public static System.Drawing.Color ToDrawingColor(this Color color)
		{
			return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);			
		}
		public static System.Drawing.SolidBrush ToDrawingBrush(this Color color)
		{
			return new System.Drawing.SolidBrush(color.ToDrawingColor());
		}
	}
}


namespace System.Drawing
{
	public static class ColorEx
	{
		public static Windows.Media.Color ToMediaColor(this Color color)
		{
			return Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
		}
		public static SolidBrush ToSolidBrush(this Color color)
		{
			return new SolidBrush(color);
		}
	}
}
