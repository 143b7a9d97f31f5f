using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Infragistics.Common.DataSource;

namespace Infragistics.Common
{
    public interface IScale
    {
        /// <summary>
        /// Gets the scaled value for the given unscaled value.
        /// </summary>
        /// <param name="unscaledValue"></param>
        /// <returns></returns>
        double GetScaledValue(double unscaledValue);
        /// <summary>
        /// Gets the unscaled value for a given scaled value.
        /// </summary>
        /// <param name="scaledValue"></param>
        /// <returns></returns>
        double GetUnscaledValue(double scaledValue);
        /// <summary>
        /// Gets or sets a value indicating whether the values returned by this scale are inverted.
        /// </summary>
        bool IsInverted { get; set; }
        Color GetColor(double scaledValue);
        Brush GetBrush(double scaledValue);
        double GetSize(double scaledValue);
        /// <summary>
        /// Re-evalutes the range of this scale.
        /// </summary>
        /// <returns>A <see cref="bool"/> indicating whether the range has changed.</returns>
        bool DoAutoRange();
        /// <summary>
        /// Gets the minimum value.
        /// </summary>
        double ActualMinimumValue { get; }
        /// <summary>
        /// Gets the maximum value.
        /// </summary>
        double ActualMaximumValue { get; }
        /// <summary>
        /// Registers a scalable object with this scale.
        /// </summary>
        /// <param name="scalable"></param>
        /// <returns></returns>
        bool RegisterScaleable(IScaleable scalable);
        /// <summary>
        /// Deregisters a scalable object with this scale.
        /// </summary>
        /// <param name="scalable"></param>
        /// <returns></returns>
        bool DeregisterScaleable(IScaleable scalable);
    }

    public interface IScaleable
    {
        /// <summary>
        /// Gets the unscaled values for a given scale.
        /// </summary>
        /// <param name="scale"></param>
        /// <returns></returns>
        FastDoubleColumn ScaleableValues(IScale scale);
        /// <summary>
        /// Informs this instance that the scale has changed.
        /// </summary>
        void ScaleChanged(IScale scale);
    }
}
