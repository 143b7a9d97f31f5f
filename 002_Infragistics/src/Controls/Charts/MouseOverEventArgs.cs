using System;

namespace Infragistics.Controls.Charts
{
    /// <summary>
	/// Details of the mouse over state of the XamDataChart3D.
	/// </summary>
    public class MouseOverEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the row.
        /// </summary>
        public int Row { get; internal set; }

        /// <summary>
        /// Gets the column.
        /// </summary>
        public int Column { get; internal set; }

        /// <summary>
        /// Gets the item.
        /// </summary>
        public object Item { get; internal set; }
		
	}
}
