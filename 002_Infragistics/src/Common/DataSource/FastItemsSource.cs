/*
 * Holds the items of an ItemsSource and the value columns read from them. Setting ItemsSource, or
 * a change of a source that implements INotifyCollectionChanged, reads the items again, brings
 * every registered column up to date and then raises Event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Infragistics.Common.DataSource
{
    public class FastItemsSource
    {
        private IEnumerable itemsSource;
        private List<object> items = new List<object>();
        private readonly List<FastDoubleColumn> columns = new List<FastDoubleColumn>();

        public event EventHandler<FastItemsSourceEventArgs> Event;

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            // Moves the CollectionChanged handler from the old source to the new one, so only the
            // current source can trigger a refresh. Setting the same collection again leaves one
            // subscription and still forces a reset.
            set
            {
                var oldCollection = itemsSource as INotifyCollectionChanged;
                if (oldCollection != null)
                    oldCollection.CollectionChanged -= ItemsSource_CollectionChanged;
                itemsSource = value;
                var newCollection = itemsSource as INotifyCollectionChanged;
                if (newCollection != null)
                    newCollection.CollectionChanged += ItemsSource_CollectionChanged;
                Refresh(FastItemsSourceEventAction.Reset);
            }
        }

        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// Reads the current items at once, so the column has values before the next change.
        /// Registering the same path twice gives two independent columns.
        /// </summary>
        public FastDoubleColumn RegisterDoubleColumn(string memberPath)
        {
            var column = new FastDoubleColumn(memberPath);
            column.Read(items);
            columns.Add(column);
            return column;
        }

        /// <summary>
        /// Only FastDoubleColumn instances are ever registered. Any other IFastColumn casts to
        /// null, and nothing is removed.
        /// </summary>
        public void DeregisterColumn(IFastColumn column)
        {
            if (column != null)
                columns.Remove(column as FastDoubleColumn);
        }

        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    Refresh(FastItemsSourceEventAction.Insert);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Refresh(FastItemsSourceEventAction.Remove);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    Refresh(FastItemsSourceEventAction.Replace);
                    break;
                // Move and Reset both land here and are reported as a reset.
                default:
                    Refresh(FastItemsSourceEventAction.Reset);
                    break;
            }
        }

        private void Refresh(FastItemsSourceEventAction action)
        {
            // Copies the source into a list, so a source that does not raise CollectionChanged is
            // read again only when ItemsSource is set. A null source gives an empty list.
            items = itemsSource == null ? new List<object>() : itemsSource.Cast<object>().ToList();
            // Every change, whatever its kind, rereads every item for every column; the action
            // only tells listeners what kind of change it was.
            foreach (var column in columns)
                column.Read(items);
            // Raised after the columns are updated, so handlers read the new values.
            if (Event != null)
                Event(this, new FastItemsSourceEventArgs(action));
        }
    }
}
