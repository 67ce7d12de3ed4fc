using System.Runtime.CompilerServices;

namespace Priravik.SDK.Core.Csv;

/// <summary>
/// High-level CSV processor providing async read/write operations with built-in headers handling.
/// </summary>
public class CsvProcessor
{
    private readonly StreamingCsvReader _reader = new();

    /// <summary>
    /// Reads CSV data from a stream asynchronously and returns an async enumerable of records.
    /// </summary>
    public async IAsyncEnumerable<CsvRecord> ReadAsync(Stream input, CsvOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        options ??= new CsvOptions();

        string[]? headers = null;
        var isFirstRecord = true;
        long recordNumber = 0;

        await foreach (var rawRecord in _reader.ReadRecordsAsync(input, options, cancellationToken).ConfigureAwait(false))
        {
            // Handle header extraction
            if (isFirstRecord)
            {
                // Only the very first raw record can become headers; if HasHeaders is off, it is
                // yielded as data.
                isFirstRecord = false;
                if (options.HasHeaders)
                {
                    headers = rawRecord; // First record becomes headers
                    continue; // Skip yielding the header record
                }
            }

            // Numbering starts at 1 and skips the header row, so with headers the first data row
            // is record 1, not line 2.
            recordNumber++;

            // Adjust record length to match headers if needed
            var adjustedRecord = headers != null
                ? AdjustRecordLength(rawRecord, headers.Length)
                : rawRecord;

            yield return new CsvRecord(recordNumber, adjustedRecord, headers);
        }
    }

    /// <summary>
    /// Writes CSV records to a stream asynchronously.
    /// </summary>
    public async Task WriteAsync(Stream output, IAsyncEnumerable<CsvRecord> records,
        CsvOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(records);
        options ??= new CsvOptions();

        // leaveOpen keeps the caller's stream open after the writer is disposed.
        using var writer = new StreamWriter(output, options.Encoding, options.BufferSize, leaveOpen: true);

        var headersWritten = false;
        await foreach (var record in records.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            // Write headers for the first record (if present and options allow)
            if (!headersWritten && options.HasHeaders && record.HasHeaders)
            {
                await writer.WriteLineAsync(CsvFormatter.FormatRecord(record.Headers!, options)).ConfigureAwait(false);
                headersWritten = true;
            }

            // Write the record values
            await writer.WriteLineAsync(CsvFormatter.FormatRecord(record.Values, options)).ConfigureAwait(false);
        }

        // Flushing explicitly makes sure buffered output reaches the stream before the method
        // returns.
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Processes CSV data (read -> transform -> write) asynchronously.
    /// </summary>
    public async Task ProcessAsync(Stream input, Stream output,
        Func<CsvRecord, Task<CsvRecord>> transform,
        CsvOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transform);
        options ??= new CsvOptions();

        // The transform runs lazily, pulled by WriteAsync, so reading, transforming and writing
        // happen one record at a time.
        var transformed = TransformAsync(input, transform, options, cancellationToken);
        await WriteAsync(output, transformed, options, cancellationToken).ConfigureAwait(false);
    }

    private async IAsyncEnumerable<CsvRecord> TransformAsync(Stream input,
        Func<CsvRecord, Task<CsvRecord>> transform,
        CsvOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var record in ReadAsync(input, options, cancellationToken).ConfigureAwait(false))
        {
            CsvRecord transformed;
            try
            {
                transformed = await transform(record).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Transform failures are wrapped with the 1-based record number so the caller can
                // see which row failed; cancellation raised inside the transform is wrapped the
                // same way.
                throw new CsvException($"Error transforming record {record.RecordNumber}: {ex.Message}",
                    ex, record.RecordNumber);
            }
            yield return transformed;
        }
    }

    /// <summary>
    /// Adjusts record length to match the expected length (pads with empty strings or truncates).
    /// </summary>
    internal static string[] AdjustRecordLength(string[] rawRecord, int expectedLength)
    {
        if (rawRecord.Length == expectedLength)
        {
            // A row that already matches is returned as the same array, not a copy, so the record
            // and the reader share it.
            return rawRecord;
        }

        var adjusted = new string[expectedLength];
        var copyLength = Math.Min(rawRecord.Length, expectedLength);
        // Only min(actual, expected) values are copied, so a row longer than the header loses its
        // trailing fields, e.g. 5 values against 3 headers keeps the first 3, and 2 values against
        // 3 headers gets one empty string appended.
        Array.Copy(rawRecord, adjusted, copyLength);

        // Fill remaining with empty strings
        for (var i = copyLength; i < expectedLength; i++)
        {
            adjusted[i] = string.Empty;
        }

        return adjusted;
    }
}
