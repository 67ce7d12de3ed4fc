using System.Text;

namespace Priravik.SDK.Core.Csv
{
    /// <summary>
    /// Configuration options for CSV streaming operations.
    /// </summary>
    public class CsvOptions
    {
        /// <summary>
        /// Gets or sets the field delimiter character. Default is comma (',').
        /// </summary>
        public char Delimiter { get; set; } = ',';

        /// <summary>
        /// Gets or sets the quote character for escaping fields. Default is double quote ('"').
        /// </summary>
        public char Quote { get; set; } = '"';

        /// <summary>
        /// Gets or sets whether the CSV has a header row. Default is true.
        /// </summary>
        public bool HasHeaders { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to trim whitespace around unquoted field values. Default is true.
        /// </summary>
        public bool TrimFields { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to skip empty lines. Default is true.
        /// </summary>
        public bool SkipEmptyLines { get; set; } = true;

        /// <summary>
        /// Gets or sets the buffer size for streaming operations. Default is 8KB.
        /// </summary>
        public int BufferSize { get; set; } = 8192;

        /// <summary>
        /// Gets or sets the character encoding for reading streams. Default is UTF-8 without BOM.
        /// </summary>
        public Encoding Encoding { get; set; } = new UTF8Encoding(false);

        /// <summary>
        /// Gets or sets whether to automatically detect encoding. Default is true.
        /// </summary>
        public bool DetectEncoding { get; set; } = true;

        /// <summary>
        /// Gets or sets the maximum length of a single field. Default is 1MB.
        /// </summary>
        public int MaxFieldLength { get; set; } = 1024 * 1024;
    }

    /// <summary>
    /// Configuration options for streaming operations.
    /// </summary>
    public class CsvStreamOptions : Priravik.SDK.Core.Models.StreamOptions
    {
        /// <summary>
        /// Gets or sets CSV-specific options.
        /// </summary>
        public CsvOptions Csv { get; set; } = new CsvOptions();
    }
}
