using System.ComponentModel;
using System.Windows;
using Infragistics.Common;
using System.Windows.Media.Media3D;
using Infragistics.Common.DataSource;
using System.Windows.Controls;
using Infragistics.Controls.Charts;
using Infragistics;
using Infragistics.Common.Util;
using System.Windows.Media.TextFormatting;

namespace Infragistics.Common.DataSource
{
    /// <summary>
	/// Enumeration defining the different actions that can occur on a <see cref="FastItemsSource"/>.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
    public enum FastItemsSourceEventAction
    {
        Remove,
        Insert,
        Replace,
        Change,
        Reset
    }
}
