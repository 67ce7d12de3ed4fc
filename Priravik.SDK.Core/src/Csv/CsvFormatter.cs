using System;
using System.Text;

namespace Priravik.SDK.Core.Csv
{
    /// <summary>
    /// CSV record formatter for serialization operations.
    /// This is the single source of truth for CSV formatting logic.
    /// </summary>
    public static class CsvFormatter
    {
        /// <summary>
        /// Formats a record into a CSV line string with proper quoting and escaping.
        /// </summary>
        /// <param name="fields">The field values to format</param>
        /// <param name="options">CSV formatting options</param>
        /// <returns>Formatted CSV line</returns>
        public static string FormatRecord(string[] fields, CsvOptions options)
        {
            // Null arguments throw, but an empty fields array is allowed.
            ArgumentNullException.ThrowIfNull(fields);
            ArgumentNullException.ThrowIfNull(options);

            // A record with no fields gives an empty line, which cannot be told apart from a
            // record holding one empty field.
            if (fields.Length == 0)
            {
                return string.Empty;
            }

            var result = new StringBuilder();
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0)
                {
                    result.Append(options.Delimiter);
                }

                AppendField(result, fields[i], options);
            }
            return result.ToString();
        }

        /// <summary>
        /// Appends a field to the StringBuilder, applying proper CSV formatting.
        /// </summary>
        private static void AppendField(StringBuilder result, string fieldValue, CsvOptions options)
        {
            // Null and empty fields both write nothing, so they come out the same and can't be
            // told apart after a round trip.
            if (string.IsNullOrEmpty(fieldValue))
            {
                return;
            }

            if (!FieldNeedsQuoting(fieldValue, options))
            {
                result.Append(fieldValue);
                return;
            }

            // Each quote inside the field is doubled. For example, a"b becomes "a""b".
            result.Append(options.Quote);
            foreach (var c in fieldValue)
            {
                if (c == options.Quote)
                {
                    result.Append(options.Quote);
                }
                result.Append(c);
            }
            result.Append(options.Quote);
        }

        /// <summary>
        /// Determines if a field value needs to be quoted based on its content and options.
        /// </summary>
        private static bool FieldNeedsQuoting(string fieldValue, CsvOptions options)
        {
            foreach (var c in fieldValue)
            {
                // Carriage return and line feed force quoting, so that a field value never splits
                // the record across lines.
                if (c == options.Delimiter || c == options.Quote || c == '\r' || c == '\n') return true;
            }

            // When TrimFields is on, the parser trims unquoted fields. Quoting a value with
            // leading or trailing whitespace keeps it intact, for example " x" is written with
            // quotes.
            return options.TrimFields && (char.IsWhiteSpace(fieldValue[0])
                || char.IsWhiteSpace(fieldValue[fieldValue.Length - 1]));
        }
    }
}
