/*
 * Turns enum members into value-and-description pairs read from each member's Description
 * attribute, and defines two property-only holder classes for such data.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;

namespace Welverio.CB.XBRL_Converter.Helpers
{
    using Model;

    public static class EnumUtility
    {
        public static Object[] GetValuesAndDescriptions(Type enumType)
        {
            // The query casts every value to UpdatePeriodTypeEnum?, so enumType must be that enum.
            // Each member must carry a DescriptionAttribute or First() throws.
            return (from UpdatePeriodTypeEnum? value in Enum.GetValues(enumType)
                    select new ExchangeEnumTypePeriod
                    {
                        Value = value,
                        Description = value.GetType().GetMember(value.ToString())[0].GetCustomAttributes(true).OfType<DescriptionAttribute>().First().Description
                    }).ToArray();
        }
    }
    public class ExchangeEnumTypePeriod
    {
        public UpdatePeriodTypeEnum? Value { get; set; }
        public string Description { get; set; }
    }
    public class FileCopyItem
    {
        public System.IO.FileInfo File { get; set; }

        public string Directory { get; set; }
    }
}
