/*
 * Maps values linearly onto 0..1 between ActualMinimumValue and ActualMaximumValue, optionally
 * inverted. A MinimumValue or MaximumValue left at NaN is worked out by DoAutoRange from the
 * registered scaleables' minimums and maximums, then widened outward to a multiple of a rounded
 * step. An explicit value is used as it stands. Changing either limit re-runs DoAutoRange, which
 * stores the new actual range and notifies every scaleable.
 */
using System;
using System.Linq;
using System.Windows;
using Infragistics.Common.Util;
using System.ComponentModel;

namespace Infragistics.Common
{
	public class LinearScale : Scale
	{

		#region Members

        internal const string MinimumValuePropertyName = "MinimumValue";
		/// <summary>
		/// The NaN default means "derive this end from the data", and MaximumValue works the same
		/// way.
		/// </summary>
		public static readonly DependencyProperty MinimumValueProperty =			DependencyProperty.Register(MinimumValuePropertyName, typeof(double), typeof(LinearScale),				new PropertyMetadata(double.NaN, new PropertyChangedCallback((o, e) =>
            {
                (o as LinearScale).OnPropertyChanged(new PropertyChangedEventArgs<double>(MinimumValuePropertyName, (double)e.OldValue, (double)e.NewValue));
            })));

        internal const string MaximumValuePropertyName = "MaximumValue";
		public static readonly DependencyProperty MaximumValueProperty =			DependencyProperty.Register(MaximumValuePropertyName, typeof(double), typeof(LinearScale), 				new PropertyMetadata(double.NaN, new PropertyChangedCallback((o, e) =>
            {
                (o as LinearScale).OnPropertyChanged(new PropertyChangedEventArgs<double>(MaximumValuePropertyName, (double)e.OldValue, (double)e.NewValue));
            })));
		#endregion

		#region Properties
		public double MinimumValue { get { return (double)GetValue(MinimumValueProperty); } set { SetValue(MinimumValueProperty, value); } }
		public double MaximumValue { get { return (double)GetValue(MaximumValueProperty); } set { SetValue(MaximumValueProperty, value); } }
		#endregion


		#region Methods
		public override double GetScaledValue(double unscaledValue)
		{
            // With an actual range of 0..100, 25 gives 0.25, or 0.75 when inverted.
            double value = (unscaledValue - this.ActualMinimumValue) / (this.ActualMaximumValue - this.ActualMinimumValue);
			if (!this.IsInverted)
				return value;

			return 1 - value;
		}

        public override double GetUnscaledValue(double scaledValue)
		{
			if (this.IsInverted)
				scaledValue = 1 - scaledValue;

			// Undoes the inversion first, then interpolates: 0.25 in 0..100 gives 0 * 0.75 + 100 *
			// 0.25 = 25.
			return this.ActualMinimumValue * (1 - scaledValue) + this.ActualMaximumValue * scaledValue;
		}

		public override bool DoAutoRange()
		{
			// The infinite seeds let the first scaleable's values win in Math.Min and Math.Max.
			// With no data they stay infinite and are stored as NaN below.
			double minimumValue = double.IsNaN(this.MinimumValue) ? double.PositiveInfinity : this.MinimumValue;
			double maximumValue = double.IsNaN(this.MaximumValue) ? double.NegativeInfinity : this.MaximumValue;
			
            if (double.IsNaN(this.MinimumValue) || double.IsNaN(this.MaximumValue))
			{
				foreach (IScaleable scaleable in this.Scaleables)
				{
                    var scaleableValues = scaleable.ScaleableValues(this);
                    if (scaleableValues != null)
					{
						if (double.IsNaN(this.MinimumValue))
							minimumValue = Math.Min(minimumValue, scaleableValues.Minimum);
						if (double.IsNaN(this.MaximumValue))
							maximumValue = Math.Max(maximumValue, scaleableValues.Maximum);
					}
				}

				if (!double.IsInfinity(minimumValue) && !double.IsInfinity(maximumValue))
				{
					// Rounding happens only when both ends are finite. The step is a nice-rounded
					// eleventh of the span, and only the automatic ends snap outward to it, so
					// with a step of 10, data spanning 3..97 becomes 0..100.
					double spreadSize = MathUtil.NiceRound(MathUtil.NiceCeiling(maximumValue - minimumValue) / 11);
					minimumValue = double.IsNaN(this.MinimumValue) ? Math.Floor(minimumValue / spreadSize) * spreadSize : minimumValue;
					maximumValue = double.IsNaN(this.MaximumValue) ? Math.Ceiling(maximumValue / spreadSize) * spreadSize : maximumValue;
				}
			}

			// The range is stored before the scaleables are notified, so ScaleChanged handlers
			// read the new values. The result tells the register and deregister methods whether
			// anything moved.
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
					this.DoAutoRange();
					break;
			}
		}
		#endregion
	}
}
