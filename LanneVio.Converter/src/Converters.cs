/*
 * Runs a converter delegate and, when validation is requested, checks its JSON output with
 * JsonValidationHelper. It returns the JSON on success, or an empty string otherwise.
 */
namespace LanneVio.Converter
{
    using LanneVio.Validator;
    using System;
    using System.Xml.Schema;
    using System.Xml.Serialization;


    public class Converters
    {
        public static string ConvertAndValidate(Func<string> converter, bool validate = true)
        {
            try
            {
                string json = converter();
                JsonValidationHelper validator = new();
                string errors;

                // The reported errors are discarded. An empty string is the only failure signal,
                // both for failed validation and for any exception thrown by the converter or
                // validator.
                if (validate && validator is not null && !validator.ValidateAndReportJson(json, out errors))
                {
                    return string.Empty;
                }
                return json;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string ConvertAndValidateJsonResumeFormat(string convertedTreeViewChildren)
        {
            return ConvertAndValidate(
                converter: () => { return convertedTreeViewChildren; },
                validate: true
            );
        }
    }
}
