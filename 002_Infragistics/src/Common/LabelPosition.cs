using System.Windows;
using Infragistics.Common;
using System.Windows.Media.Media3D;
using Infragistics.Common.DataSource;
using System.Windows.Controls;
using Infragistics.Controls.Charts;
using Infragistics;
using Infragistics.Common.Util;
using System.Windows.Media.TextFormatting;

namespace Infragistics.Common
{
    /// <summary>
	/// The LabelPosition indicates the position of a piece of text relative to a reference point.
	/// </summary>
	public enum LabelPosition
	{ 
		/// <summary>
		/// The value is located before the reference point.
		/// </summary>
		Left,   
		/// <summary>
		/// The value is located after the reference point.
		/// </summary>
		Right,   
		/// <summary>
		/// The value is located above the reference point.
		/// </summary>
		Top,   
		/// <summary>
		/// The value is located below the reference point.
		/// </summary>
		Bottom
	}  
}
