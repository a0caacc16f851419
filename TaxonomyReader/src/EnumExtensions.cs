using System;
using System.ComponentModel;
using System.Reflection;

namespace TaxonomyReader
{
    /// <summary>
    /// Maps enum members to and from the URIs in their Description attributes.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// The member's description, or its name when it has none.
        /// </summary>
        public static string ToDescriptionString(this Enum value)
        {
            DescriptionAttribute description = value.GetType().GetField(value.ToString()).GetCustomAttribute<DescriptionAttribute>();
            return description != null ? description.Description : value.ToString();
        }

        /// <summary>
        /// The member of enumType whose description is value, or null when none has it.
        /// </summary>
        public static object GetEnumValue(string value, Type enumType)
        {
            foreach (FieldInfo field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.GetCustomAttribute<DescriptionAttribute>()?.Description == value)
                    return field.GetValue(null);
            }
            return null;
        }
    }
}
