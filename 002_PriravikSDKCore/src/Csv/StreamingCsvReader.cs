using System.Runtime.CompilerServices;
using System.Text;

namespace Priravik.SDK.Core.Csv;

/// <summary>
/// Reads CSV records from a stream one at a time, so a file of any size streams through.
/// </summary>
public class StreamingCsvReader
{
    /// <summary>
    /// Yields the fields of each record, the header row included. A quoted field may hold line
    /// breaks, so a record can span several lines.
    /// </summary>
    public async IAsyncEnumerable<string[]> ReadRecordsAsync(Stream input, CsvOptions options,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(options);

        var parser = new CsvLineParser(options);
        // leaveOpen keeps the caller's stream open after reading.
        using var reader = new StreamReader(input, options.Encoding, options.DetectEncoding, options.BufferSize, leaveOpen: true);
        var pending = new StringBuilder();
        long recordNumber = 0;

        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (pending.Length == 0)
            {
                if (options.SkipEmptyLines && string.IsNullOrWhiteSpace(line))
                    continue;
                pending.Append(line);
            }
            else
            {
                // ReadLine drops the line break, so the one inside the quoted field is put back.
                pending.Append('\n').Append(line);
            }

            var text = pending.ToString();
            if (!parser.IsRecordComplete(text))
                continue;

            pending.Clear();
            yield return parser.ParseLine(text, ++recordNumber);
        }

        if (pending.Length > 0)
            throw new CsvException("Unterminated quoted field at end of input", recordNumber + 1);
    }
}
