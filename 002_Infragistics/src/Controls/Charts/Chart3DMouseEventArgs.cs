/*
 * Hands a Chart3D series mouse handler the mouse arguments and the picked point in data
 * coordinates.
 */
using System;
using System.Windows.Input;
using System.Windows.Media.Media3D;

namespace Infragistics.Controls.Charts
{
    public class Chart3DMouseEventArgs : EventArgs
    {
        public Chart3DMouseEventArgs(MouseEventArgs mouseEventArgs, Point3D point)
        {
            MouseEventArgs = mouseEventArgs;
            Point = point;
        }

        public MouseEventArgs MouseEventArgs { get; private set; }

        /// <summary>
        /// The picked point: X and Y on the chart's XAxis and YAxis, Z on its ValueAxis.
        /// </summary>
        public Point3D Point { get; private set; }
    }
}
