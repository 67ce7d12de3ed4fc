using System;

namespace Priravik.SDK.Core.Csv
{
    /// <summary>
    /// Represents a single CSV record with its position in the file and field values.
    /// </summary>
    public class CsvRecord
    {
        public long RecordNumber { get; }
        /// <summary>
        /// The array is stored as given, not copied, so changing the caller's array changes this
        /// record.
        /// </summary>
        public string[] Values { get; }
        /// <summary>
        /// Headers and Values may have different lengths. Lookups by header can point past the end
        /// of Values.
        /// </summary>
        public string[]? Headers { get; }

        /// <summary>
        /// Gets the number of fields in this record.
        /// </summary>
        public int FieldCount => Values.Length;

        /// <summary>
        /// Gets whether this record has headers available.
        /// </summary>
        public bool HasHeaders => Headers != null && Headers.Length > 0;

        /// <summary>
        /// Initializes a new instance of the CsvRecord class.
        /// </summary>
        /// <param name="recordNumber">The record position in the CSV file</param>
        /// <param name="values">The field values for this record</param>
        /// <param name="headers">Optional header names for field access</param>
        public CsvRecord(long recordNumber, string[] values, string[]? headers = null)
        {
            RecordNumber = recordNumber;
            Values = values ?? throw new ArgumentNullException(nameof(values));
            Headers = headers;
        }

        /// <summary>
        /// Gets a field value by index.
        /// </summary>
        /// <param name="index">The zero-based index of the field</param>
        /// <returns>The field value</returns>
        public string this[int index]
        {
            get
            {
                if (index < 0 || index >= Values.Length)
                {
                    throw new IndexOutOfRangeException($"Field index {index} is out of range. Record has {Values.Length} fields.");
                }
                return Values[index];
            }
        }

        /// <summary>
        /// Gets a field value by header name.
        /// </summary>
        /// <param name="header">The header name of the field</param>
        /// <returns>The field value</returns>
        public string this[string header]
        {
            get
            {
                if (Headers == null)
                {
                    throw new InvalidOperationException("No headers available for this record.");
                }

                // Header lookup is ordinal and case-sensitive, and the first match wins when there
                // are duplicate headers.
                int index = Array.IndexOf(Headers, header);
                if (index == -1)
                {
                    throw new ArgumentException($"Header '{header}' not found in record. Available headers: {string.Join(", ", Headers)}", nameof(header));
                }

                // This goes through the index getter, so a header whose position is past the end
                // of Values throws IndexOutOfRangeException, not ArgumentException.
                return this[index];
            }
        }

        /// <summary>
        /// Gets a field value by header name, returning null if not found.
        /// </summary>
        /// <param name="header">The header name of the field</param>
        /// <returns>The field value, or null if header not found</returns>
        public string? GetField(string? header)
        {
            // Unlike the header indexer, this method never throws. A missing header, null or empty
            // header, absent headers or a short Values array all return null.
            if (string.IsNullOrEmpty(header) || Headers == null)
            {
                return null;
            }

            int index = Array.IndexOf(Headers, header);
            if (index < 0 || index >= Values.Length)
            {
                return null;
            }

            return Values[index];
        }

        /// <summary>
        /// Checks if a field exists by header name.
        /// </summary>
        /// <param name="header">The header name to check</param>
        /// <returns>True if the field exists</returns>
        public bool HasField(string header)
        {
            // This checks only the headers. It can return true even when GetField returns null
            // because Values is shorter.
            return Headers != null && Array.IndexOf(Headers, header) >= 0;
        }

        /// <summary>
        /// Creates a new record with modified values.
        /// </summary>
        /// <param name="values">The new field values</param>
        /// <returns>A new CsvRecord instance</returns>
        public CsvRecord WithValues(string[] values)
        {
            // The new array is neither checked against the headers nor copied.
            return new CsvRecord(RecordNumber, values, Headers);
        }

        /// <summary>
        /// Creates a new record with a modified field value.
        /// </summary>
        /// <param name="index">The field index to modify</param>
        /// <param name="value">The new field value</param>
        /// <returns>A new CsvRecord instance</returns>
        public CsvRecord WithValue(int index, string value)
        {
            if (index < 0 || index >= Values.Length)
            {
                throw new IndexOutOfRangeException($"Field index {index} is out of range. Record has {Values.Length} fields.");
            }

            // The array is cloned so that this record stays unchanged. The clone is shallow, which
            // is enough because strings are immutable.
            var newValues = (string[])Values.Clone();
            newValues[index] = value;
            return new CsvRecord(RecordNumber, newValues, Headers);
        }

        /// <summary>
        /// Creates a new record with a modified field value by header name.
        /// </summary>
        /// <param name="header">The header name of the field</param>
        /// <param name="value">The new field value</param>
        /// <returns>A new CsvRecord instance</returns>
        public CsvRecord WithValue(string header, string value)
        {
            if (Headers == null)
            {
                throw new InvalidOperationException("No headers available for this record.");
            }

            // Header lookup is ordinal, and the first match wins, the same as in the header
            // indexer.
            int index = Array.IndexOf(Headers, header);
            if (index == -1)
            {
                throw new ArgumentException($"Header '{header}' not found in record.", nameof(header));
            }

            return WithValue(index, value);
        }

        public override string ToString()
        {
            return $"CsvRecord #{RecordNumber}: [{string.Join(", ", Values)}]";
        }
    }

    /// <summary>
    /// Exception thrown during CSV parsing operations.
    /// </summary>
    public class CsvException : Priravik.SDK.Core.Exceptions.Cy4Exception
    {
        /// <summary>
        /// Gets the record number where the error occurred, if available.
        /// </summary>
        public long? RecordNumber { get; }
        
        /// <summary>
        /// Gets the field index where the error occurred, if available.
        /// </summary>
        public int? FieldIndex { get; }

        /// <summary>
        /// Initializes a new instance of the CsvException class.
        /// </summary>
        /// <param name="message">The error message</param>
        /// <param name="recordNumber">The record number where the error occurred</param>
        /// <param name="fieldIndex">The field index where the error occurred</param>
        public CsvException(string message, long? recordNumber = null, int? fieldIndex = null)
            : base(message)
        {
            // Both values are optional, so errors raised outside line parsing can omit where they
            // happened.
            RecordNumber = recordNumber;
            FieldIndex = fieldIndex;
        }
        
        /// <summary>
        /// Initializes a new instance of the CsvException class with an inner exception.
        /// </summary>
        /// <param name="message">The error message</param>
        /// <param name="inner">The inner exception</param>
        /// <param name="recordNumber">The record number where the error occurred</param>
        /// <param name="fieldIndex">The field index where the error occurred</param>
        public CsvException(string message, Exception inner, long? recordNumber = null, int? fieldIndex = null)
            : base(message, inner)
        {
            RecordNumber = recordNumber;
            FieldIndex = fieldIndex;
        }
    }
}
