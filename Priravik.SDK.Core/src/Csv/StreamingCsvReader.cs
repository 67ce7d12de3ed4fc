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
        var buffer = new char[options.BufferSize];
        long recordNumber = 0;
        int read;

        // Lines are split on '\n' alone and read by hand, because ReadLine drops the line break,
        // and a quoted field must keep the "\r\n" or lone '\r' it holds.
        while ((read = await reader.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != '\n')
                {
                    pending.Append(buffer[i]);
                }
                else if (TakeRecord(pending, parser, options) is { } line)
                {
                    if (line.Length > 0 || !options.SkipEmptyLines)
                        yield return parser.ParseLine(line, ++recordNumber);
                }
                else
                {
                    pending.Append('\n');
                }
            }
        }

        if (pending.Length > 0 && TakeRecord(pending, parser, options) is { Length: > 0 } last)
            yield return parser.ParseLine(last, ++recordNumber);

        if (pending.Length > 0)
            throw new CsvException("Unterminated quoted field at end of input", recordNumber + 1);
    }

    /// <summary>
    /// Takes the pending text as a record when its quotes are closed, without the '\r' of a
    /// "\r\n" line end; a blank line under SkipEmptyLines comes back empty. Null means the record
    /// goes on past this line break.
    /// </summary>
    private static string? TakeRecord(StringBuilder pending, CsvLineParser parser, CsvOptions options)
    {
        var text = pending.ToString();
        var line = text.EndsWith('\r') ? text[..^1] : text;
        if (options.SkipEmptyLines && string.IsNullOrWhiteSpace(line))
            line = "";
        else if (!parser.IsRecordComplete(line))
            return null;

        pending.Clear();
        return line;
    }
}
