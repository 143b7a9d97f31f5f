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
	/// Interface used to define a column of data.
	/// </summary>
	public interface IFastColumn
    {
        /// <summary>
        /// Gets the name of the property this column represents.
        /// </summary>
        string PropertyName { get; }

    }
}
