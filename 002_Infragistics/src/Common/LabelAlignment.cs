/*
 * Names five ways to align a label, Left, Right, Top, Bottom and Center, with values 0 to 4 in
 * that order.
 */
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
    public enum LabelAlignment
	{
		Left,	
		Right,
		Top,
		Bottom,
		Center,
	}
}
