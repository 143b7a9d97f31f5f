/*
 * Maps values onto 0..1 by where their logarithm falls between the logarithms of
 * ActualMinimumValue and ActualMaximumValue, so equal ratios cover equal distances. A NaN limit is
 * taken from the registered scaleables' minimums and maximums, while an explicit limit is kept.
 * Unlike the linear scale, no rounding to a step is applied. Limits and values must be positive
 * for Math.Log to give finite results.
 */
using System;
using System.Linq;
using System.Windows;
using Infragistics.Common.Util;
using System.ComponentModel;
using Infragistics.Common.DataSource;

namespace Infragistics.Common
{
	public class LogarithmicScale : Scale
	{

		#region Members
        internal const string MinimumValuePropertyName = "MinimumValue";
		public static readonly DependencyProperty MinimumValueProperty =			DependencyProperty.Register(MinimumValuePropertyName, typeof(double), typeof(LogarithmicScale), 				new PropertyMetadata(double.NaN, new PropertyChangedCallback((o, e) =>
            {
                (o as LogarithmicScale).OnPropertyChanged(new PropertyChangedEventArgs<double>(MinimumValuePropertyName, (double)e.OldValue, (double)e.NewValue));
            })));

		internal const string MaximumValuePropertyName = "MaximumValue";
		public static readonly DependencyProperty MaximumValueProperty =			DependencyProperty.Register(MaximumValuePropertyName, typeof(double), typeof(LogarithmicScale), 				new PropertyMetadata(double.NaN, new PropertyChangedCallback((o, e) =>
            {
                (o as LogarithmicScale).OnPropertyChanged(new PropertyChangedEventArgs<double>(MaximumValuePropertyName, (double)e.OldValue, (double)e.NewValue));
            })));
		#endregion

		#region Properties
		public double MinimumValue { get { return (double)GetValue(MinimumValueProperty); } set { SetValue(MinimumValueProperty, value); } }
		public double MaximumValue { get { return (double)GetValue(MaximumValueProperty); } set { SetValue(MaximumValueProperty, value); } }
		#endregion

		#region Methods
		public override double GetScaledValue(double unscaledValue)
		{
			// With a range of 1..1000, 10 gives (ln 10 - ln 1) / (ln 1000 - ln 1) = 1/3, or 2/3
			// when inverted.
			double value = (Math.Log(unscaledValue) - Math.Log(this.ActualMinimumValue)) / (Math.Log(this.ActualMaximumValue) - Math.Log(this.ActualMinimumValue));
			if (!this.IsInverted)
				return value;

			return 1 - value;
		}

		public override double GetUnscaledValue(double scaledValue)
		{
			if (this.IsInverted)
				scaledValue = 1 - scaledValue;

			// Interpolates the logarithms and then exponentiates: 1/3 in the range 1..1000 gives
			// exp(ln 1000 / 3) = 10.
			return Math.Exp(Math.Log(this.ActualMinimumValue) * (1 - scaledValue) + Math.Log(this.ActualMaximumValue) * scaledValue);
		}

		public override bool DoAutoRange()
		{
			// The infinite seeds let the first scaleable's Minimum and Maximum win. If no
			// scaleable supplies values, they stay infinite and are stored as NaN.
			double minimumValue = double.IsNaN(this.MinimumValue) ? double.PositiveInfinity : this.MinimumValue;
			double maximumValue = double.IsNaN(this.MaximumValue) ? double.NegativeInfinity : this.MaximumValue;
			if (double.IsNaN(this.MinimumValue) || double.IsNaN(this.MaximumValue))
				foreach (IScaleable scaleable in this.Scaleables)
				{
					FastDoubleColumn scaleableValues = scaleable.ScaleableValues(this);
					if (scaleableValues != null)
					{
						if (double.IsNaN(this.MinimumValue))
							minimumValue = Math.Min(minimumValue, scaleableValues.Minimum);
						if (double.IsNaN(this.MaximumValue))
							maximumValue = Math.Max(maximumValue, scaleableValues.Maximum);
					}
				}

            // The range is stored, and every scaleable is notified, only when an end changed. The
            // boolean result feeds RegisterScaleable and DeregisterScaleable.
            if (this.ActualMinimumValue != minimumValue || this.ActualMaximumValue != maximumValue)
            {
                this.ActualMinimumValue = !double.IsInfinity(minimumValue) ? minimumValue : double.NaN;
                this.ActualMaximumValue = !double.IsInfinity(maximumValue) ? maximumValue : double.NaN;
                foreach (IScaleable scaleable in this.Scaleables)
                    scaleable.ScaleChanged(this);
                return true;
            }
            
            return false;
		}

		protected override void OnPropertyChanged(PropertyChangedEventArgs ea)
		{
			base.OnPropertyChanged(ea);

			switch (ea.PropertyName)
			{
				case MinimumValuePropertyName:
				case MaximumValuePropertyName:
                    // Editing either limit re-ranges immediately, after base has already raised
                    // PropertyChanged.
                    this.DoAutoRange();
					break;
			}
		}
		#endregion
	}
}
