/*
 * A flags set: Rows is 1 and Columns is 2, so both together is 3, and None (0) means neither.
 */
using System;
using System.Windows;
using Infragistics.Common;
using System.Windows.Media.Media3D;
using Infragistics.Common.DataSource;
using System.Windows.Controls;
using Infragistics.Controls.Charts;
using Infragistics;
using Infragistics.Common.Util;
using System.Windows.Media.TextFormatting;

namespace Infragistics.Controls.Charts
{	
    [Flags]
	public enum DisplayMode
	{
		None = 0,
        Rows = (1 << 0),
        Columns = (1 << 1)
	}
}
