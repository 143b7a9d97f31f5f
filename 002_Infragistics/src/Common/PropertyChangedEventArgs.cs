/*
 * Carries a property's old and new values alongside its name, so PropertyChanged handlers can act
 * on the replaced value, such as detaching from it.
 */
namespace Infragistics.Common
{
    public class PropertyChangedEventArgs<T> : System.ComponentModel.PropertyChangedEventArgs
    {
        public PropertyChangedEventArgs(string propertyName, T oldValue, T newValue) 
            : base(propertyName)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
        
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }
}
