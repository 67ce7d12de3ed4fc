/*
 * Runs end-to-end tests of the SDK's crypto layer with keys created on the fixture's server.
 * Values and raw bytes go through several combinations of security, protection and encoding, and
 * tampered, unknown-key and retired-key cases are checked. Objects are encrypted by table schema,
 * JSON documents and typed records by path schema, and streams of JSON lines, schema-headed rows
 * and CSV round-trip. Each test connects and creates fresh keys through ConnectWithKeysAsync and
 * disposes the SDK at its end. RoundTripAsync runs every stream test: it encrypts into memory,
 * lets the test inspect the ciphertext, then decrypts back.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Priravik.SDK.Core.Constants;
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Tests.EndToEnd;

/// <summary>
/// For the typed round trip; EndToEndJsonContext writes its properties in snake_case lower, which
/// here gives name, city and age, the names typedSchema uses.
/// </summary>
public record Person(string Name, string City, int Age);

[JsonSerializable(typeof(Person))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
internal partial class EndToEndJsonContext : JsonSerializerContext;

public class CryptoTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// The non-ASCII letters make each mode carry multi-byte UTF-8; the string also serves as the
    /// plaintext that must not show in ciphertext.
    /// </summary>
    private const string Text = "Grüße aus Zürich, 42";

    /// <summary>
    /// The caller owns the returned SDK and must dispose it.
    /// </summary>
    private async Task<(Cy4SDK Sdk, List<string> KeyIds)> ConnectWithKeysAsync(int qty)
    {
        var sdk = await fixture.ConnectAsync();
        return (sdk, (await sdk.Keys.CreateAsync(new CreateKeysParams { Qty = qty })).Results.Select(k => k.Id).ToList());
    }

    [Theory]
    [InlineData(SecurityLevel.S, ProtectionLevel.CLE, EncodingType.None, true)]
    [InlineData(SecurityLevel.C, ProtectionLevel.CLE, EncodingType.H, false)]
    [InlineData(SecurityLevel.A, ProtectionLevel.ALE, EncodingType.H, true)]
    [InlineData(SecurityLevel.G, ProtectionLevel.RLE, EncodingType.None, true)]
    [InlineData(SecurityLevel.S, ProtectionLevel.E, EncodingType.H, false)]
    [InlineData(SecurityLevel.C, ProtectionLevel.E, EncodingType.None, true)]
    [InlineData(SecurityLevel.G, ProtectionLevel.E, EncodingType.H, false)]
    [InlineData(SecurityLevel.A, ProtectionLevel.ALE, EncodingType.H, false, 6)]
    public async Task EncryptsAndDecryptsValues(SecurityLevel security, ProtectionLevel protection, EncodingType encoding, bool nomadic, int repeat = 1)
    {
        var (sdk, keyIds) = await ConnectWithKeysAsync(1);
        // The discard still disposes the SDK when the test ends.
        await using var _ = sdk;
        // Six copies of the text are past the ALE length limit, so security A falls back to C/E.
        var text = string.Concat(Enumerable.Repeat(Text, repeat));
        var encrypted = await sdk.Crypto.EncryptValueAsync(text, new EncryptValueParams
        {
            KeyId = keyIds[0], Security = security, Protection = protection, Encoding = encoding, Nomadic = nomadic, IncludeChecksum = true,
        });
        // A nomadic value names its own key and levels; a raw one needs them again.
        var decrypted = await sdk.Crypto.DecryptValueAsync(encrypted, nomadic
            ? new DecryptValueParams()
            : new DecryptValueParams { KeyId = keyIds[0], Security = security, Protection = protection, Encoding = encoding, IncludeChecksum = true });

        // Only a single copy of the text is searched for, even when it is repeated.
        Assert.DoesNotContain(Text, encrypted);
        // Only nomadic output carries the wrapper prefix.
        Assert.Equal(nomadic, encrypted.StartsWith("cy4:"));
        Assert.Equal(text, decrypted);
    }

    [Fact]
    public async Task RefusesTamperedValuesAndRetiredKeys()
    {
        var (sdk, keyIds) = await ConnectWithKeysAsync(1);
        await using var _ = sdk;
        var parameters = new EncryptValueParams { KeyId = keyIds[0], Security = SecurityLevel.G, Protection = ProtectionLevel.E, Encoding = EncodingType.H, Nomadic = true, IncludeChecksum = true };
        var encrypted = await sdk.Crypto.EncryptValueAsync(Text, parameters);
        // Swaps a single character 70 from the end between '0' and '1', so it always differs from
        // the original.
        var tampered = encrypted[..^70] + (encrypted[^70] == '0' ? '1' : '0') + encrypted[^69..];

        // ThrowsAnyAsync accepts any Cy4Exception subtype the failed check raises.
        await Assert.ThrowsAnyAsync<Cy4Exception>(() => sdk.Crypto.DecryptValueAsync(tampered, new DecryptValueParams()));
        // An unknown key id would fail decryption; with Mask set, the mask is returned instead.
        Assert.Equal("***", await sdk.Crypto.DecryptValueAsync(encrypted.Replace(keyIds[0], Guid.NewGuid().ToString()), new DecryptValueParams { Mask = "***" }));

        await sdk.Keys.UpdateAsync(new UpdateKeysParams { KeyIds = keyIds, Flags = new KeyFlags { Retired = true } });
        // Evicting the cached copy makes the next encrypt fetch the key again and see it retired.
        sdk.Keys.EvictCachedKeys(keyIds);
        await Assert.ThrowsAsync<KeyRetiredException>(() => sdk.Crypto.EncryptValueAsync(Text, parameters));
        // A retired key still decrypts what it encrypted before.
        Assert.Equal(Text, await sdk.Crypto.DecryptValueAsync(encrypted, new DecryptValueParams()));
    }

    [Fact]
    public async Task EncryptsAndDecryptsRawBytes()
    {
        var (sdk, keyIds) = await ConnectWithKeysAsync(1);
        await using var _ = sdk;
        // All 256 byte values, so every byte must survive each mode.
        var bytes = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        foreach (var (security, protection, encoding, checksum) in new[] { (SecurityLevel.G, ProtectionLevel.E, EncodingType.H, true), (SecurityLevel.S, ProtectionLevel.CLE, EncodingType.None, false), (SecurityLevel.A, ProtectionLevel.ALE, EncodingType.H, false) })
        {
            var encrypted = await sdk.Crypto.EncryptRawAsync(bytes, new EncryptRawParams { KeyId = keyIds[0], Security = security, Protection = protection, Encoding = encoding, IncludeChecksum = checksum });
            var decrypted = await sdk.Crypto.DecryptRawAsync(encrypted, new DecryptRawParams { KeyId = keyIds[0], Security = security, Protection = protection, Encoding = encoding, IncludeChecksum = checksum });
            Assert.Equal(bytes, decrypted);
        }
    }

    /// <summary>
    /// The town entry maps to the row's city field; age uses CLE with the given key, and
    /// townEncoding lets the CSV test switch town to H.
    /// </summary>
    private static Schema PeopleSchema(string cleKeyId, string townEncoding = "None") => new()
    {
        Tables =
        {
            ["people"] = new SchemaTable
            {
                ["name"] = new SchemaField { Protection = "E", Security = "G", Encoding = "H" },
                ["town"] = new SchemaField { Field = "city", Protection = "RLE", Security = "S", Encoding = townEncoding },
                ["age"] = new SchemaField { Protection = "CLE", Security = "S", Encoding = "H", KeyId = cleKeyId },
            },
        },
    };

    [Fact]
    public async Task EncryptsAndDecryptsObjectsByTableSchema()
    {
        var (sdk, keyIds) = await ConnectWithKeysAsync(3);
        await using var _ = sdk;
        sdk.Schema = PeopleSchema(keyIds[0]);
        var row = new Dictionary<string, string> { ["name"] = "Ann", ["city"] = "Oslo", ["age"] = "30", ["note"] = "kept" };

        // The two keys passed in serve fields with no KeyId of their own; age keeps keyIds[0] from
        // the schema.
        var encrypted = await sdk.Crypto.EncryptObjectAsync("people", row, keyIds[1..]);
        var decrypted = await sdk.Crypto.DecryptObjectAsync("people", encrypted);

        // Fields the schema does not name pass through unchanged.
        Assert.Equal("kept", encrypted["note"]);
        Assert.All(new[] { "name", "city", "age" }, f => Assert.NotEqual(row[f], encrypted[f]));
        Assert.Equal(row, decrypted);

        // Keys handed in need no owner, so an SDK with no active account encrypts with them too.
        sdk.Config.Account = "";
        Assert.Equal(row, await sdk.Crypto.DecryptObjectAsync("people", await sdk.Crypto.EncryptObjectAsync("people", row, keyIds[1..])));
    }

    /// <summary>
    /// The first target applies to each element of the people array, reaching the nested city by a
    /// dotted path; the second applies to title at the document root.
    /// </summary>
    private static JsonConvertSchema JsonSchema(string cleKeyId) => new()
    {
        Targets =
        [
            new JsonConvertTarget { Root = "$.people[]", Fields = { ["name"] = new JsonFieldConfig { Protection = ProtectionLevel.E, Security = SecurityLevel.G, Encoding = EncodingType.H }, ["address.city"] = new JsonFieldConfig { Protection = ProtectionLevel.RLE, Security = SecurityLevel.S } } },
            new JsonConvertTarget { Root = "$", Fields = { ["title"] = new JsonFieldConfig { Protection = ProtectionLevel.CLE, Security = SecurityLevel.C, KeyId = cleKeyId } } },
        ],
    };

    [Fact]
    public async Task EncryptsAndDecryptsJsonNodesAndTypedValues()
    {
        var (sdk, keyIds) = await ConnectWithKeysAsync(1);
        await using var _ = sdk;
        var document = JsonNode.Parse("""{"title":"staff","people":[{"name":"Ann","address":{"city":"Oslo"},"age":30},{"name":"Bob","address":{"city":"Rome"}}]}""");

        var encrypted = await sdk.Crypto.EncryptJsonAsync(JsonSchema(keyIds[0]), document);
        Assert.NotEqual("Ann", (string?)encrypted!["people"]![0]!["name"]);
        // age is in no target, so it stays the number 30.
        Assert.Equal(30, (int?)encrypted["people"]![0]!["age"]);
        Assert.True(JsonNode.DeepEquals(document, await sdk.Crypto.DecryptJsonAsync(JsonSchema(keyIds[0]), encrypted)));

        // With no Root set, the fields are taken from the top of the serialized Person.
        var typedSchema = new JsonConvertSchema { Targets = [new JsonConvertTarget { Fields = { ["name"] = new JsonFieldConfig { Protection = ProtectionLevel.E, Security = SecurityLevel.G }, ["city"] = new JsonFieldConfig { Protection = ProtectionLevel.E, Security = SecurityLevel.C } } }] };
        var person = new Person("Ann", "Oslo", 30);
        var sealedPerson = await sdk.Crypto.EncryptJsonAsync(typedSchema, person, EndToEndJsonContext.Default.Person);
        Assert.NotEqual(person.Name, sealedPerson!.Name);
        // Record equality compares all three properties, so age must come back unchanged too.
        Assert.Equal(person, await sdk.Crypto.DecryptJsonAsync(typedSchema, sealedPerson, EndToEndJsonContext.Default.Person));
    }

    private static async Task<string> RoundTripAsync(Func<Stream, Stream, Task> encrypt, Func<Stream, Stream, Task> decrypt, string input, Action<string>? inspect = null)
    {
        var encrypted = new MemoryStream();
        await encrypt(new MemoryStream(Encoding.UTF8.GetBytes(input)), encrypted);
        inspect?.Invoke(Encoding.UTF8.GetString(encrypted.ToArray()));
        // Rewinds the filled stream so decryption reads it from the start.
        encrypted.Position = 0;
        var decrypted = new MemoryStream();
        await decrypt(encrypted, decrypted);
        return Encoding.UTF8.GetString(decrypted.ToArray());
    }

    [Fact]
    public async Task EncryptsAndDecryptsJsonLines()
    {
        var (sdk, keyIds) = await ConnectWithKeysAsync(1);
        await using var _ = sdk;
        // The second line has an empty array and the third none, so targets with nothing to match
        // must pass through.
        var lines = new[] { """{"title":"a","people":[{"name":"Ann","address":{"city":"Oslo"}}]}""", """{"title":"b","people":[]}""", """{"title":"c"}""" };

        // A batch size of 2 over three lines leaves a final partial batch.
        var output = await RoundTripAsync(
            (i, o) => sdk.Crypto.EncryptJsonStreamAsync(JsonSchema(keyIds[0]), i, o, new JsonConvertOptions { BatchSize = 2 }),
            (i, o) => sdk.Crypto.DecryptJsonStreamAsync(JsonSchema(keyIds[0]), i, o),
            string.Join("\n\n", lines),
            encrypted => Assert.DoesNotContain("Oslo", encrypted));

        // Empty entries are dropped, so only the JSON lines are compared, not the blank lines
        // between them.
        Assert.Equal(lines, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task EncryptsAndDecryptsTableStreamsWithAnEmbeddedSchema()
    {
        var (sdk, keyIds) = await ConnectWithKeysAsync(1);
        await using var _ = sdk;
        // No sdk.Schema is set here, so the schema must come from the block between the markers at
        // the head of the stream.
        var schema = JsonSerializer.Serialize(PeopleSchema(keyIds[0]), CoreJsonContext.Default.Schema);
        var rows = new[] { """{"name":"Ann","city":"Oslo","age":"30"}""", """{"name":"Bob","city":"Rome","age":"41"}""" };

        var output = await RoundTripAsync(
            (i, o) => sdk.Crypto.EncryptStreamAsync("people", i, o),
            (i, o) => sdk.Crypto.DecryptStreamAsync("people", i, o),
            $"<<< begin_schema >>>\n{schema}\n<<< end_schema >>>\n{string.Join("\n", rows)}\n",
            encrypted => Assert.DoesNotContain("Rome", encrypted));

        // Only the two decrypted rows are expected, with no schema block in the output.
        Assert.Equal(rows, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task EncryptsAndDecryptsCsvStreams()
    {
        var (sdk, keyIds) = await ConnectWithKeysAsync(1);
        await using var _ = sdk;
        sdk.Schema = PeopleSchema(keyIds[0], "H");
        // The second row has a quoted comma and doubled quotes, and the note column is outside the
        // schema.
        var csv = "name,city,age,note\nAnn,Oslo,30,plain\nBob,\"Rome, IT\",41,\"says \"\"hi\"\"\"\n";

        var output = await RoundTripAsync(
            (i, o) => sdk.Crypto.EncryptCsvStreamAsync("people", i, o),
            (i, o) => sdk.Crypto.DecryptCsvStreamAsync("people", i, o),
            csv,
            encrypted => Assert.DoesNotContain("Oslo", encrypted));

        // An exact match means the header, quoting and untouched columns survive byte for byte.
        Assert.Equal(csv, output);
    }
}
