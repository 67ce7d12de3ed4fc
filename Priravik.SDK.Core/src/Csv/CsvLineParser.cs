using System;
using System.Collections.Generic;
using System.Buffers;

namespace Priravik.SDK.Core.Csv
{
    /// <summary>
    /// Core CSV line parser that handles the actual character-by-character parsing logic.
    /// This is the single source of truth for CSV parsing operations, supporting both
    /// string and stream inputs through a unified interface.
    /// </summary>
    internal sealed class CsvLineParser
    {
        private readonly CsvOptions _options;
        private readonly ArrayPool<char> _charPool = ArrayPool<char>.Shared;

        public CsvLineParser(CsvOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// Parses a single CSV line into fields (high-performance Span-based).
        /// Handles all CSV rules including quoting, escaping, trimming, and performance limits.
        /// </summary>
        /// <param name="line">The CSV line to parse</param>
        /// <param name="recordNumber">Record number for error reporting</param>
        /// <returns>Array of field values</returns>
        public string[] ParseLine(string line, long recordNumber)
        {
            // A null or empty line yields zero fields, not a single empty field.
            if (string.IsNullOrEmpty(line))
            {
                return Array.Empty<string>();
            }

            var fields = new List<string>();
            var span = line.AsSpan();
            int position = 0;

            // Parse each field in the line
            while (position <= span.Length)
            {
                var field = ParseField(span, ref position, recordNumber, fields.Count, out bool delimiterConsumed);
                fields.Add(field);

                if (!delimiterConsumed)
                {
                    break; // hit end of line — no more delimiters
                }
            }

            return fields.ToArray();
        }

        /// <summary>
        /// Checks if a CSV line represents a complete record.
        /// A record is incomplete if it has an unmatched opening quote.
        /// </summary>
        /// <param name="line">The CSV line to check</param>
        /// <returns>True if the record is complete, false if it spans multiple lines</returns>
        public bool IsRecordComplete(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return true;
            }

            bool inQuotes = false;
            var span = line.AsSpan();

            // Quote characters are counted across the whole line, including those inside unquoted
            // fields, so one stray quote in an unquoted value marks the record incomplete.
            for (int i = 0; i < span.Length; i++)
            {
                char c = span[i];

                if (c == _options.Quote)
                {
                    // Check for escaped quote
                    if (i + 1 < span.Length && span[i + 1] == _options.Quote)
                    {
                        i++; // Skip the escaped quote
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
            }

            return !inQuotes; // Record is complete if we're not in the middle of quotes
        }

        /// <summary>
        /// Parses a single field from the CSV line starting at the given position.
        /// Sets delimiterConsumed to true if a delimiter followed the field, false if end of line reached.
        /// </summary>
        private string ParseField(ReadOnlySpan<char> line, ref int position, long recordNumber, int fieldIndex, out bool delimiterConsumed)
        {
            delimiterConsumed = false;

            // Reaching this point at the end of the line means the last field after a trailing
            // delimiter is empty.
            if (position >= line.Length)
            {
                return string.Empty;
            }

            // The rented buffer is at most as long as the line, which already bounds the field.
            // ArrayPool may hand back a larger array, so the buffer length is not a reliable
            // limit.
            char[] fieldBuffer = _charPool.Rent(Math.Min(_options.MaxFieldLength, line.Length));
            int fieldLength = 0;

            try
            {
                bool inQuotedField = false;

                // Check if field starts with quote
                if (line[position] == _options.Quote)
                {
                    inQuotedField = true;
                    position++; // Skip opening quote
                }

                // Parse characters until we reach the delimiter or end of line
                while (position < line.Length)
                {
                    char currentChar = line[position];

                    if (inQuotedField)
                    {
                        if (currentChar == _options.Quote)
                        {
                            // Check for escaped quote
                            if (position + 1 < line.Length && line[position + 1] == _options.Quote)
                            {
                                AddCharToField(fieldBuffer, ref fieldLength, _options.Quote, recordNumber, fieldIndex);
                                position += 2; // Skip both quotes
                            }
                            else
                            {
                                position++; // Skip closing quote
                                                         // Skip any whitespace after closing quote until delimiter or end
                                while (position < line.Length && line[position] != _options.Delimiter)
                                {
                                    if (!char.IsWhiteSpace(line[position]))
                                    {
                                        throw new CsvException($"Invalid character '{line[position]}' after closing quote in field", recordNumber, fieldIndex);
                                    }
                                    position++;
                                }
                                break;
                            }
                        }
                        else
                        {
                            AddCharToField(fieldBuffer, ref fieldLength, currentChar, recordNumber, fieldIndex);
                            position++;
                        }
                    }
                    else
                    {
                        // A quote only makes sense before a delimiter inside a quoted field. In an
                        // unquoted field the first delimiter always ends it.
                        if (currentChar == _options.Delimiter)
                        {
                            break; // End of unquoted field
                        }
                        else
                        {
                            AddCharToField(fieldBuffer, ref fieldLength, currentChar, recordNumber, fieldIndex);
                            position++;
                        }
                    }
                }

                // Check if we found the delimiter
                if (position < line.Length && line[position] == _options.Delimiter)
                {
                    position++; // Skip delimiter
                    delimiterConsumed = true;
                }

                // Create result string
                string fieldResult = fieldLength > 0 ? new string(fieldBuffer, 0, fieldLength) : string.Empty;

                // Trim whitespace if enabled and not quoted
                if (_options.TrimFields && !inQuotedField && fieldResult.Length > 0)
                {
                    fieldResult = fieldResult.Trim();
                }

                return fieldResult;
            }
            finally
            {
                // The buffer goes back to the shared pool even when a CsvException is thrown, so
                // error paths do not leak pooled arrays.
                _charPool.Return(fieldBuffer);
            }
        }

        /// <summary>
        /// Adds a character to the field buffer, throwing a <see cref="CsvException"/> when the
        /// field would exceed MaxFieldLength or the buffer is full.
        /// </summary>
        private void AddCharToField(char[] fieldBuffer, ref int fieldLength, char c, long recordNumber, int fieldIndex)
        {
            // The limit check comes first, so a field longer than MaxFieldLength is reported with
            // the configured limit.
            if (fieldLength >= _options.MaxFieldLength)
            {
                throw new CsvException($"Field exceeds maximum length of {_options.MaxFieldLength} characters", recordNumber, fieldIndex);
            }

            if (fieldLength >= fieldBuffer.Length)
            {
                // Buffer is full, we can't add more characters
                throw new CsvException($"Field exceeds maximum length of {_options.MaxFieldLength} characters", recordNumber, fieldIndex);
            }

            // The field's recorded length always stays within both MaxFieldLength and the rented
            // buffer.
            fieldBuffer[fieldLength++] = c;
        }
    }
}
