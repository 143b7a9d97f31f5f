/*
 * Lets a BrushCollection be written as text, for example in XAML. The converter splits the string
 * into tokens and wraps each color that ColorUtil.FromString parses in a new SolidColorBrush,
 * keeping the tokens in order.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows;
using Infragistics.Common.Util;
using System.ComponentModel;
using System.Globalization;

namespace Infragistics.Common
{
	[TypeConverter(typeof(BrushCollection.BrushCollectionConverter))]
	public class BrushCollection : List<Brush>
	{
		private class BrushCollectionConverter : TypeConverter
		{
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				return sourceType == typeof(string);
			}

			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
                // Commas and spaces both separate tokens and empty tokens are dropped, so "a, b"
                // yields two brushes and an empty string yields an empty collection.
                var strings = ((string)value).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                BrushCollection collection = new BrushCollection();
                foreach (var s in strings)
					collection.Add(new SolidColorBrush(ColorUtil.FromString(s.Trim())));

				return collection;
			}
		}
	}
}
