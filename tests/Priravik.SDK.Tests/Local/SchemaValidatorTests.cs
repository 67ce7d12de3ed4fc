/*
 * Tests SchemaValidator on a whole schema, on single fields and on table names. Each broken rule
 * must yield an error whose text contains the expected phrase.
 */
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Schemas;

namespace Priravik.SDK.Tests.Local;

public class SchemaValidatorTests
{
    /// <summary>
    /// A lowercase UUID. The uppercase form of the same id is rejected in the theory below.
    /// </summary>
    private const string KeyId = "0a1b2c3d-0000-4000-8000-00000000abcd";

    /// <summary>
    /// Builds a field with encoding H and the given protection, security and key id.
    /// </summary>
    private static SchemaField Field(string protection, string security, string? keyId = KeyId) =>
        new() { Protection = protection, Security = security, Encoding = "H", KeyId = keyId };

    [Fact]
    public void ValidSchemaHasNoErrors()
    {
        var schema = new Schema
        {
            Tables =
            {
                ["people"] = new SchemaTable { ["ssn"] = Field("CLE", "S"), ["email"] = Field("ALE", "A", null) },
            },
        };

        var result = new SchemaValidator().Validate(schema);

        // Any errors are joined into the failure message, so a failed run shows what the validator
        // found.
        Assert.False(result.HasErrors, string.Join("; ", result.Errors));
        // Mixing CLE and ALE fields in one table yields an info message, not an error.
        Assert.Contains(result.Info, i => i.Contains("multiple protection levels"));
    }

    [Theory]
    [InlineData("CLE", "G", KeyId, "CLE protection requires security level S or C")]
    [InlineData("CLE", "S", null, "Key ID is required for CLE field")]
    [InlineData("E", "A", null, "Security level A may only be used with ALE")]
    [InlineData("ALE", "S", null, "ALE protection requires security level A")]
    [InlineData("E", "S", "0A1B2C3D-0000-4000-8000-00000000ABCD", "is not a valid key UUID")]
    [InlineData("X", "S", null, "Invalid protection level")]
    public void FieldRulesReportTheirError(string protection, string security, string? keyId, string expected)
    {
        // Each case breaks one rule, so the test only checks that the expected phrase is present;
        // other errors may appear as well.
        var result = new SchemaValidator().ValidateField("people", "ssn", Field(protection, security, keyId));

        Assert.Contains(result.Errors, e => e.Contains(expected));
    }

    [Fact]
    public void TableNameMustBeAnIdentifier()
    {
        // A table name that starts with a digit fails the identifier format check.
        var result = new SchemaValidator().ValidateTable("1people", new SchemaTable { ["a"] = Field("E", "S", null) });

        Assert.Contains(result.Errors, e => e.Contains("Invalid table name format"));
    }
}
