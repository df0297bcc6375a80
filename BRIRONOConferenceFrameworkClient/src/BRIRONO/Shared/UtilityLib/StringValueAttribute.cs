using System;
using System.Reflection;

namespace BRIRONO.Shared.UtilityLib
{
    /// <summary>
    /// A text for an enum value, read back with GetStringValue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            StringValue = value;
        }

        public string StringValue { get; }
    }

    public static class StringValueExtensions
    {
        /// <summary>
        /// The value's StringValue text; null for a value without one.
        /// </summary>
        public static string GetStringValue(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<StringValueAttribute>()?.StringValue;
        }
    }
}
