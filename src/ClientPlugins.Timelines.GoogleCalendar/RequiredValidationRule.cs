/*
 * Rejects a bound value whose text is empty and accepts anything else, reporting the resource
 * message for required fields.
 */
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);

            // Null is mapped to empty text, so it fails like an empty string and ToString cannot
            // throw.
            var text = value ?? string.Empty;
            // Only Length is checked, so whitespace-only text still passes.
            if (text.ToString().Length <= 0)
            {
                result =  new ValidationResult(false, Properties.Resources.ValidationErrorRequired);
            }
            return result;
        }
    }
}
