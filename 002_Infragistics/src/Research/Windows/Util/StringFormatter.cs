/*
 * Turns the Heatmap's row, column and cell items into text: with a FormatString such as "{0:N2}"
 * the item is formatted by it, else the item gives its own text; null gives an empty string.
 */
namespace Research.Windows.Util
{
    public class StringFormatter
    {
        public string FormatString { get; set; }

        public string Format(object item)
        {
            if (item == null)
                return string.Empty;
            return string.IsNullOrEmpty(FormatString) ? item.ToString() : string.Format(FormatString, item);
        }
    }
}
