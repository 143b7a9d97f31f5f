/*
 * Hands a Chart3D series mouse button handler the button arguments and the picked point in data
 * coordinates.
 */
using System.Windows.Input;
using System.Windows.Media.Media3D;

namespace Infragistics.Controls.Charts
{
    public class Chart3DMouseButtonEventArgs : Chart3DMouseEventArgs
    {
        public Chart3DMouseButtonEventArgs(MouseButtonEventArgs mouseButtonEventArgs, Point3D point)
            : base(mouseButtonEventArgs, point)
        {
        }

        public MouseButtonEventArgs MouseButtonEventArgs
        {
            get { return (MouseButtonEventArgs)MouseEventArgs; }
        }
    }
}
