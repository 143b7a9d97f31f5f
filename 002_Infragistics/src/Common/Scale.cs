/*
 * Serves as the shared base for scales that map raw values onto 0..1 and from there to colors,
 * brushes and sizes. Every dependency-property callback funnels into OnPropertyChanged. When
 * Colors or Brushes is replaced, it rebuilds a 255-entry lookup table, then raises
 * PropertyChanged. IScaleable objects register with the scale, and registering or deregistering
 * one makes the subclass recompute the actual range through DoAutoRange. The IValueConverter
 * methods chain the subclass's GetScaledValue with GetSize, GetColor or GetBrush, so the scale can
 * be used directly in bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Collections;
using System.Windows.Media;
using System.Windows.Data;
using System.Globalization;
using Infragistics.Common.Util;

namespace Infragistics.Common
{
	public abstract class Scale : DependencyObject, IScale, INotifyPropertyChanged, IValueConverter
	{

		#region Members
        internal const string TitlePropertyName = "Title"; 
		public static readonly DependencyProperty TitleProperty =			DependencyProperty.Register(TitlePropertyName, typeof(string), typeof(Scale), 				new PropertyMetadata(new PropertyChangedCallback((o, e) =>
            {
                (o as Scale).OnPropertyChanged(new PropertyChangedEventArgs<string>(TitlePropertyName, (string)e.OldValue, (string)e.NewValue));
            })));

        internal const string TitleStylePropertyName = "TitleStyle";
		public static readonly DependencyProperty TitleStyleProperty = DependencyProperty.Register(TitleStylePropertyName, typeof(Style), typeof(Scale),
			new PropertyMetadata(new PropertyChangedCallback((o, e) =>
            {
                (o as Scale).OnPropertyChanged(new PropertyChangedEventArgs<Style>(TitleStylePropertyName, (Style)e.OldValue, (Style)e.NewValue));
            })));

        internal const string LabelStylePropertyName = "LabelStyle";
		public static readonly DependencyProperty LabelStyleProperty =			DependencyProperty.Register(LabelStylePropertyName, typeof(Style), typeof(Scale), 				new PropertyMetadata(new PropertyChangedCallback((o, e) =>
            {
                (o as Scale).OnPropertyChanged(new PropertyChangedEventArgs<Style>(LabelStylePropertyName, (Style)e.OldValue, (Style)e.NewValue));
            })));

        internal const string LabelFormatPropertyName = "LabelFormat";
		public static readonly DependencyProperty LabelFormatProperty =			DependencyProperty.Register(LabelFormatPropertyName, typeof(string), typeof(Scale), 				new PropertyMetadata("{0:N{precision}}", new PropertyChangedCallback((o, e) =>
            {
                (o as Scale).OnPropertyChanged(new PropertyChangedEventArgs<string>(LabelFormatPropertyName, (string)e.OldValue, (string)e.NewValue));
            })));

        internal const string ColorsPropertyName = "Colors";
        /// <summary>
        /// This table is rebuilt from Colors in OnPropertyChanged and stays null until Colors is
        /// first assigned, so GetColor returns transparent until then.
        /// </summary>
        public Color[] colors;
		public static readonly DependencyProperty ColorsProperty =			DependencyProperty.Register(ColorsPropertyName, typeof(ColorCollection), typeof(Scale), 				new PropertyMetadata(new PropertyChangedCallback((o, e) =>
            {
                ((Scale)o).OnPropertyChanged(new PropertyChangedEventArgs<ColorCollection>(ColorsPropertyName, (ColorCollection)e.OldValue, (ColorCollection)e.NewValue));
            })));

        internal const string DefaultColorPropertyName = "DefaultColor";
		internal static Color DefaultColorPropertyDefault = System.Windows.Media.Colors.White;
		public static readonly DependencyProperty DefaultColorProperty =			DependencyProperty.Register(DefaultColorPropertyName, typeof(Color), typeof(Scale), 				new PropertyMetadata(DefaultColorPropertyDefault, new PropertyChangedCallback((o, e) =>
            {
                ((Scale)o).OnPropertyChanged(new PropertyChangedEventArgs<Color>(DefaultColorPropertyName, (Color)e.OldValue, (Color)e.NewValue));
            })));

        internal const string BrushesPropertyName = "Brushes";
        private Brush[] brushes;
		public static readonly DependencyProperty BrushesProperty =			DependencyProperty.Register(BrushesPropertyName, typeof(BrushCollection), typeof(Scale),				new PropertyMetadata(new PropertyChangedCallback((o, e) =>
            {
                (o as Scale).OnPropertyChanged(new PropertyChangedEventArgs<BrushCollection>(BrushesPropertyName, (BrushCollection)e.OldValue, (BrushCollection)e.NewValue));
            })));

		internal const string SizesPropertyName = "Sizes";
		public static readonly DependencyProperty SizesProperty = DependencyProperty.Register(SizesPropertyName, typeof(DoubleCollection), typeof(Scale),
			new PropertyMetadata(new PropertyChangedCallback((o, e) =>
            {
				(o as Scale).OnPropertyChanged(new PropertyChangedEventArgs<DoubleCollection>(SizesPropertyName, (DoubleCollection)e.OldValue, (DoubleCollection)e.NewValue));
            })));

        private const string ActualMinimumValuePropertyName = "ActualMinimumValue";
        /// <summary>
        /// Holds NaN until a subclass's DoAutoRange sets a range. The setter raises PropertyChanged
        /// only when the new value differs from the stored one.
        /// </summary>
        private double actualMinimumValue = double.NaN;
		public double ActualMinimumValue
		{
			get
			{
				return actualMinimumValue;
			}
			protected set
			{
				if (this.ActualMinimumValue != value)
				{
					double oldValue = this.ActualMinimumValue; 
					this.actualMinimumValue = value; 
					this.OnPropertyChanged(new PropertyChangedEventArgs<double>
						(Scale.ActualMinimumValuePropertyName, oldValue, value));
				} 
			}
		}

		private const string ActualMaximumValuePropertyName = "ActualMaximumValue";
		private double actualMaximumValue = double.NaN;
		public double ActualMaximumValue
		{
			get
			{
				return actualMaximumValue;
			}
			protected set
			{
				if (this.ActualMaximumValue != value)
				{
					double oldValue = this.ActualMaximumValue;
					this.actualMaximumValue = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs<double>
						(ActualMaximumValuePropertyName, oldValue, value));
				}
			}
		}

		internal const string IsInvertedPropertyName = "IsInverted";
		public static readonly DependencyProperty IsInvertedProperty = DependencyProperty.Register(IsInvertedPropertyName, typeof(bool), typeof(Scale),
			new PropertyMetadata(false, new PropertyChangedCallback((o, e) =>
            {
				(o as Scale).OnPropertyChanged(new PropertyChangedEventArgs<bool>(IsInvertedPropertyName, (bool)e.OldValue, (bool)e.NewValue));
            })));

		#region Manipulators
        public abstract double GetScaledValue(double unscaledValue);
        public abstract double GetUnscaledValue(double scaledValue);
        public abstract bool DoAutoRange();
		#endregion
		#endregion

		#region Constructors
		/// <summary>
		/// Assigning Brushes here runs the change callback, which builds a 255-slot table from the
		/// empty list. Every slot stays null, so GetBrush returns null until a non-empty collection
		/// is assigned. Adding items to this list later does not rebuild the table, because only
		/// replacing the property does.
		/// </summary>
		protected Scale()
		{
			this.Brushes = new BrushCollection();
		}
		#endregion


		#region Properties
		public string Title { get { return (string)GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }
		public Style TitleStyle { get { return (Style)GetValue(TitleStyleProperty); } set { SetValue(TitleStyleProperty, value); } }

		public Style LabelStyle { get { return (Style)GetValue(LabelStyleProperty); } set { SetValue(LabelStyleProperty, value); } }
		public string LabelFormat { get { return (string)GetValue(LabelFormatProperty); } set { SetValue(LabelFormatProperty, value); } }

		public ColorCollection Colors { get { return (ColorCollection)GetValue(ColorsProperty); } set { SetValue(ColorsProperty, value); } }
		public Color DefaultColor { get { return (Color)GetValue(DefaultColorProperty); } set { SetValue(DefaultColorProperty, value); } }
		public BrushCollection Brushes { get { return (BrushCollection)GetValue(BrushesProperty); } set { SetValue(BrushesProperty, value); } }

		public DoubleCollection Sizes { get { return (DoubleCollection)GetValue(SizesProperty); } set { SetValue(SizesProperty, value); } }

		public bool IsInverted { get { return (bool)GetValue(IsInvertedProperty); } set { SetValue(IsInvertedProperty, value); } }
		#endregion



		#region Methods
        #region Protected
		/// <summary>
		/// Yields every value from each registered scaleable, skipping those whose ScaleableValues
		/// returns null. ScaleableValues is called twice per scaleable: once for the check and once
		/// to enumerate.
		/// </summary>
		protected IEnumerable<double> Values
		{
			get
			{
				if (Scaleables != null)
					foreach (var scaleable in Scaleables)
						if (scaleable.ScaleableValues(this) != null)
							foreach (var v in scaleable.ScaleableValues(this))
								yield return v;
			}
		}
		#endregion
		#region Public
		/// <summary>
		/// DoAutoRange reads these registered consumers' ranges, and each one is notified through
		/// ScaleChanged whenever the actual range moves.
		/// </summary>
		protected readonly List<IScaleable> Scaleables = new List<IScaleable>();
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs ea)
		{
			switch (ea.PropertyName)
			{
				case ColorsPropertyName:
                    // Each change replaces the table with a fresh 255-entry array. If Colors is
                    // null or empty, every entry keeps the default Color value.
                    this.colors = new Color[255];
                    if (this.Colors != null && this.Colors.Count > 0)
					{
						for (int i = 0; i < this.colors.Length - 1; i++)
						{
							// Spreads the user's colors evenly over the table and blends
							// neighbours. With 3 colors, j = 2 * i / 254, so i = 127 gives exactly
							// Colors[1], and i = 200 gives j ≈ 1.575, which is 57.5% of the way to
							// Colors[2]. Math.Min keeps jFloor + 1 inside the list when only one
							// color is given.
							double j = (double)(this.Colors.Count - 1) * i / (this.colors.Length - 1);
							int jFloor = (int)Math.Floor(j);
                            this.colors[i] = ColorUtil.FromARGBInterpolation(this.Colors[jFloor], j - jFloor, this.Colors[Math.Min(jFloor + 1, this.Colors.Count - 1)]);
						}
                        // The loop stops one short, so the last slot is set directly to the final
                        // color.
                        this.colors[this.colors.Length - 1] = this.Colors[this.Colors.Count - 1];
					}
					break;
				case BrushesPropertyName:
                    // The brush table is built the same way, blending neighbouring brushes with
                    // BrushUtil.FromInterpolation.
                    this.brushes = new Brush[255];
                    if (this.Brushes != null && this.Brushes.Count > 0)
                    {
                        for (int i = 0; i < this.brushes.Length - 1; i++)
                        {
                            double j = (double)(this.Brushes.Count - 1) * i / (this.brushes.Length - 1);
                            int jFloor = (int)Math.Floor(j);
                            this.brushes[i] = BrushUtil.FromInterpolation(this.Brushes[jFloor], j - jFloor, this.Brushes[Math.Min(jFloor + 1, this.Brushes.Count - 1)]);
                        }
                        this.brushes[this.brushes.Length - 1] = this.Brushes[this.Brushes.Count - 1];
                    }
					break;
			}

			if (this.PropertyChanged != null)
				this.PropertyChanged(this, ea);
		}

        /// <summary>
        /// Gets assocated color for specified scaled value.
        /// </summary>
        /// <param name="scaledValue">Scaled logical value</param>
		public Color GetColor(double scaledValue)
		{
            // The index is floor(Clamp(v, 0, 1) * 254), so 0.5 maps to slot 127 and 1 maps to slot
            // 254. NaN or a missing table yields fully transparent black.
            if (this.colors != null && this.colors.Length > 0 && !double.IsNaN(scaledValue))
                return this.colors[(int)Math.Floor(MathUtil.Clamp(scaledValue, 0, 1) * (this.colors.Length - 1))];
            
            return Color.FromArgb(0, 0, 0, 0);
		}

        /// <summary>
        /// Gets assocated brush for specified scaled value.
        /// </summary>
        /// <param name="scaledValue">Scaled logical value</param>
		public Brush GetBrush(double scaledValue)
		{
			// Indexes the brush table the same way as GetColor, and returns null for NaN or when
			// there is no table.
			if (this.brushes != null && this.brushes.Length > 0 && !double.IsNaN(scaledValue))
                return this.brushes[(int)Math.Floor(MathUtil.Clamp(scaledValue, 0, 1) * (this.brushes.Length - 1))];

			return null;
		}

		public virtual double GetSize(double scaledValue)
		{
            // With two or more sizes, interpolates between neighbours. With exactly one size, or
            // for NaN input, returns Sizes[0]. With no sizes, returns NaN.
            if (this.Sizes != null && this.Sizes.Count > 1 && !double.IsNaN(scaledValue))
            {
                scaledValue = MathUtil.Clamp(scaledValue, 0, 1);
                // For Sizes {10, 20, 40}, 0.75 gives percentageIndex 1.5, so the result is 20 *
                // 0.5 + 40 * 0.5 = 30. An input of 1.0 lands on the last index and returns 40
                // without reading past the end.
                double percentageIndex = scaledValue * (this.Sizes.Count - 1);
                int flooredIndex = (int)Math.Floor(percentageIndex);
                double decimalPercentage = percentageIndex - flooredIndex;
                if (flooredIndex != this.Sizes.Count - 1)
                    return this.Sizes[flooredIndex] * (1 - decimalPercentage) + this.Sizes[flooredIndex + 1] * decimalPercentage;
                else
                    return this.Sizes[flooredIndex];
            }
            else if (this.Sizes != null && this.Sizes.Count > 0)
                return this.Sizes[0];
            else
                return double.NaN;
		}

		public virtual bool RegisterScaleable(IScaleable scaleable)
		{
			// A duplicate registration returns false. Otherwise the result is whether DoAutoRange
			// changed the actual range.
			if (!this.Scaleables.Contains(scaleable))
			{
				this.Scaleables.Add(scaleable);
                return this.DoAutoRange();
			}
			return false;
		}

		public virtual bool DeregisterScaleable(IScaleable scaleable)
		{
			// An unknown scaleable returns false. Removing a known one re-ranges over the
			// scaleables that remain.
			if (this.Scaleables.Contains(scaleable))
			{
				this.Scaleables.Remove(scaleable);
				return this.DoAutoRange();
			}
            return false;
		}
		#endregion
        #region Interface Implementations

		#region IValueConverter Members
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A value that is not a boxed double becomes NaN. That yields Sizes[0] or NaN for
			// sizes, transparent for colors and null for brushes.
			double unscaledValue = 
				value is double ? 
					(double)value :
					Double.NaN;

			// The exact target type picks the output, so targets such as SolidColorBrush fall
			// through to the exception.
			if (targetType == typeof(double))
				return this.GetSize(this.GetScaledValue(unscaledValue));
			if (targetType == typeof(Color))
				return this.GetColor(this.GetScaledValue(unscaledValue));
			if (targetType == typeof(Brush))
				return this.GetBrush(this.GetScaledValue(unscaledValue));

			throw new NotImplementedException();
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			double scaledValue = 
				value is double ? 
					(double)value :
					Double.NaN; 

			// Only double is supported, and the incoming value is treated as already scaled.
			if (targetType == typeof(double))
				return this.GetUnscaledValue(scaledValue);

			throw new NotImplementedException();
		}

		#endregion
        #endregion
		#endregion
	}
}
