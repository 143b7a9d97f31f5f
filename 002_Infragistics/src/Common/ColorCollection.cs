/*
 * Lets a ColorCollection be written as text. The converter splits the string into tokens and adds
 * the color that ColorUtil.FromString parses for each token, keeping the tokens in order.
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
	[TypeConverter(typeof(ColorCollection.ColorCollectionConverter))]
	public class ColorCollection : List<Color>
	{
		private class ColorCollectionConverter : TypeConverter
		{
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				return sourceType == typeof(string);
			}

			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
                // Commas and spaces both count as separators and empty entries are dropped, so
                // runs of separators add no colors.
                var strings = ((string)value).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
				ColorCollection collection = new ColorCollection();
				foreach (var s in strings)
					collection.Add(ColorUtil.FromString(s.Trim()));

				return collection;
			}
		}
	}
}
