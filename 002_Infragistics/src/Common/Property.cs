/*
 * Reads a value from an object by a dotted path such as "Address.City", using one Property per
 * path segment, each linked to the Property for the rest of the path. Each segment compiles a
 * typed getter the first time it meets an item type and caches it per type, so later reads on
 * items of that type skip reflection. Setting PropertyPath builds the chain, and GetValue walks
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
namespace Infragistics.Common
{
    public class Property
    {
        private string propertyPath;
        private string propertyName;
        private Property succ;
        /// <summary>
        /// Last item type seen and its getter, so consecutive items of one type skip the dictionary
        /// lookup.
        /// </summary>
        private Type type;
        private Func<object, object> getPropertyValue;
        /// <summary>
        /// Getters by item type; a null entry records that the type has no such property.
        /// </summary>
        private Dictionary<Type, Func<object, object>> getPropertyValueDictionary = new Dictionary<Type, Func<object, object>>();
        public Property()
        {
        }
        public string PropertyPath
        {
            get
            {
                return propertyPath;
            }
            set
            {
                if (value != PropertyPath)
                {
                    propertyPath = value;
                    {
                        var dotIndex = PropertyPath == null ? -1 : PropertyPath.IndexOf('.');
                        if (dotIndex >= 0)
                        {
                            // PropertyName must be set before succ because its setter clears succ,
                            // so the reverse order would drop the chain; for "A.B.C" this link
                            // takes "A" and the new link gets "B.C".
                            PropertyName = value.Substring(0, dotIndex);
                            succ = new Property { PropertyPath = value.Substring(dotIndex + 1) };
                        }
                        else
                        {
                            PropertyName = PropertyPath;
                            succ = null;
                        }
                    }
                }
            }
        }
        public string PropertyName
        {
            get
            {
                return propertyName;
            }
            set
            {
                if (propertyName != value)
                {
                    // A new name makes every cached getter and the link to the rest of the path
                    // stale.
                    type = null;
                    getPropertyValueDictionary = new Dictionary<Type, Func<object, object>>();
                    propertyName = value;
                    succ = null;
                }
            }
        }
        public object GetValue(object item)
        {
            if (item == null)
                return null;
            return GetValue(item.GetType(), item);
        }

        private object GetValue(Type itemType, object item)
        {
            if (string.IsNullOrWhiteSpace(PropertyName))
                return item;
            if (itemType != type)
            {
                type = itemType;
                getPropertyValue = null;
                if (!getPropertyValueDictionary.TryGetValue(type, out getPropertyValue))
                {
                    // Once more than 32 types are cached, the whole cache is emptied before the
                    // next type is added.
                    if (getPropertyValueDictionary.Count > 32)
                    {
                        // Throw out all cached values if there are more than 32 to avoid
                        // memory leak issues.
                        getPropertyValueDictionary.Clear();
                    }
                    PropertyInfo pi = type.GetProperty(PropertyName);
                    if (pi != null)
                    {
                        ParameterExpression objExp = Expression.Parameter(typeof(object), "obj");
                        // Non-nullable value types need Convert, which unboxes, because TypeAs
                        // only accepts reference or nullable targets.
                        UnaryExpression castObj = (type.IsValueType && !(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)))
                            ? Expression.Convert(objExp, type)
                            : Expression.TypeAs(objExp, type);
                        UnaryExpression propValExp = Expression.TypeAs(Expression.Property(castObj, pi), typeof(object));
                        getPropertyValue = Expression.Lambda<Func<object, object>>(propValExp, objExp).Compile();
                    }
                    // A type without the property is stored with a null getter, so later items of
                    // that type return null without reflection.
                    getPropertyValueDictionary.Add(type, getPropertyValue);
                }
            }
            if (getPropertyValue != null)
            {
                if (succ == null)
                    return getPropertyValue(item);
                // The next link receives the intermediate value, and a null intermediate ends the
                // walk with null through the public GetValue.
                return succ.GetValue(getPropertyValue(item));
            }
            return null;
        }
    }
}
