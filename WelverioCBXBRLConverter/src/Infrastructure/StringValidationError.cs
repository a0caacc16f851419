/*
 * A WPF validation rule that rejects any value whose string form is longer than five characters,
 * so "abcdef" fails and "abcde" passes.
 */
using System.Windows.Controls;
using System.Globalization;

namespace Welverio.CB.XBRL_Converter.Infrastructure
{
    public class StringValidationError : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value.ToString().Length > 5)
            {
                return new ValidationResult(false, "error info");
            }

            return ValidationResult.ValidResult;
        }
    }
}
