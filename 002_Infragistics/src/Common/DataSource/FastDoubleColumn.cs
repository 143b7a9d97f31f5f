/*
 * One member of every item, read through Property and converted to double (NaN where an item has
 * no value). Minimum and Maximum pass over NaN; an empty column gives +∞ and −∞.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Infragistics.Common.DataSource
{
    public class FastDoubleColumn : IFastColumn, IEnumerable<double>
    {
        private readonly Property property;
        /// <summary>
        /// Empty until the first Read, so Count starts at 0, and Minimum and Maximum stay 0 until
        /// then.
        /// </summary>
        private double[] values = new double[0];

        internal FastDoubleColumn(string memberPath)
        {
            property = new Property { PropertyPath = memberPath };
        }

        public string PropertyName
        {
            get { return property.PropertyPath; }
        }

        public int Count
        {
            get { return values.Length; }
        }

        public double this[int index]
        {
            get { return values[index]; }
        }

        public double Minimum { get; private set; }

        public double Maximum { get; private set; }

        /// <summary>
        /// Replaces all values from the items, in order. Anything not IConvertible, null included,
        /// becomes NaN. A string is parsed with the invariant culture: "2.5" gives 2.5, and text
        /// that is not a number throws. Items 3, null, "2.5" give Minimum 2.5 and Maximum 3. If
        /// every value is NaN, the two stay at +∞ and −∞.
        /// </summary>
        internal void Read(IList<object> items)
        {
            // A new array rather than an overwrite, so an enumerator taken before this call keeps
            // walking the old values.
            values = new double[items.Count];
            Minimum = double.PositiveInfinity;
            Maximum = double.NegativeInfinity;
            for (int i = 0; i < values.Length; i++)
            {
                object value = property.GetValue(items[i]);
                values[i] = value is IConvertible ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : double.NaN;
                if (!double.IsNaN(values[i]))
                {
                    Minimum = Math.Min(Minimum, values[i]);
                    Maximum = Math.Max(Maximum, values[i]);
                }
            }
        }

        public IEnumerator<double> GetEnumerator()
        {
            return ((IEnumerable<double>)values).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
