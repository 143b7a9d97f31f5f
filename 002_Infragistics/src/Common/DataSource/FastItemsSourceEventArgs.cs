/*
 * Tells the listeners of a FastItemsSource what happened to its items.
 */
using System;

namespace Infragistics.Common.DataSource
{
    public class FastItemsSourceEventArgs : EventArgs
    {
        public FastItemsSourceEventArgs(FastItemsSourceEventAction action)
        {
            Action = action;
        }

        public FastItemsSourceEventAction Action { get; private set; }
    }
}
