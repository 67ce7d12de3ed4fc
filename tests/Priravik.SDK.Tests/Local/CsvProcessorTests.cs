/*
 * Tests the CSV processor on in-memory streams. It reads a header and records that contain quoted
 * fields, transforms records and writes them out so that they reread the same, and checks that a
 * failing transform reports which record it failed on.
 */
using System.Text;
using Priravik.SDK.Core.Csv;

namespace Priravik.SDK.Tests.Local;

public class CsvProcessorTests
{
    private static MemoryStream Input(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task ReadsTransformsAndWritesRecords()
    {
        var processor = new CsvProcessor();
        // The first record's note is quoted and holds a CRLF line break and doubled quotes. Both
        // must end up in one field value, with the doubled quotes reduced to single ones.
        var input = "name,note\nann,\"line one\r\nline \"\"two\"\"\"\nbob,plain\n";

        var records = new List<CsvRecord>();
        await foreach (var record in processor.ReadAsync(Input(input)))
            records.Add(record);

        Assert.Equal(2, records.Count);
        Assert.Equal("line one\r\nline \"two\"", records[0]["note"]);
        // Record numbers count data rows from one and leave out the header.
        Assert.Equal(2, records[1].RecordNumber);

        var output = new MemoryStream();
        // The transform upper-cases only the name column and leaves the note as read.
        await processor.ProcessAsync(Input(input), output, r => Task.FromResult(r.WithValue("name", r["name"].ToUpperInvariant())));
        var reread = new List<CsvRecord>();
        await foreach (var record in processor.ReadAsync(new MemoryStream(output.ToArray())))
            reread.Add(record);

        // Rereading the output shows that the writer quotes the multi-line value so it survives
        // the round trip.
        Assert.Equal(new[] { "ANN", "line one\r\nline \"two\"" }, reread[0].Values);
        Assert.Equal(new[] { "BOB", "plain" }, reread[1].Values);
    }

    [Fact]
    public async Task FailingTransformReportsItsRecordNumber()
    {
        var processor = new CsvProcessor();
        var error = await Assert.ThrowsAsync<CsvException>(() => processor.ProcessAsync(
            Input("a\n1\n2\n"), new MemoryStream(),
            r => r["a"] == "2" ? throw new InvalidOperationException("bad") : Task.FromResult(r)));

        // The header is not counted, so the row holding 2 is record 2. The transform's exception
        // is wrapped in a CsvException that carries this number.
        Assert.Equal(2, error.RecordNumber);
    }
}
