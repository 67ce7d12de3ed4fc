using System.Text.RegularExpressions;
using Priravik.SDK.Core.Constants;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Core.Schemas;

/// <summary>
/// Structural validation for CrypTR encryption policies (batch plan schemas).
/// Validates identifiers, protection/security combinations and encoding rules
/// of a <see cref="Schema"/>, producing actionable diagnostics.
/// </summary>
/// <remarks>
/// The validator checks CrypTR-specific semantics: table names follow the
/// SQL-name pattern, protection and security levels are valid members of
/// their fixed sets, and <c>CLE</c> fields carry the key identifier required
/// to protect them. Diagnostics are accumulated into a
/// <see cref="SchemaValidationResult"/>.
/// </remarks>
public partial class SchemaValidator
{
    /// <summary>
    /// Tables with more encrypted fields than this emit a
    /// performance warning.
    /// </summary>
    private const int ManyFieldsThreshold = 50;

    /// <summary>
    /// Validates table and field identifiers: letters, digits and
    /// underscores, starting with a letter or underscore.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z_][a-zA-Z0-9_]*$")]
    private static partial Regex IdentifierRegex();

    /// <summary>
    /// Validates key identifiers as lower-cased hex UUIDs.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12}$")]
    private static partial Regex KeyIdRegex();

    /// <summary>
    /// Validates a complete policy, collecting diagnostics for every
    /// table and field rather than failing on the first problem.
    /// </summary>
    /// <param name="schema">The policy to validate.</param>
    /// <returns>
    /// A <see cref="SchemaValidationResult"/> in which
    /// <see cref="SchemaValidationResult.HasErrors"/> reports whether the policy
    /// is structurally usable; warnings are purely advisory.
    /// </returns>
    public SchemaValidationResult Validate(Schema schema)
    {
        // A null schema throws, unlike a null Tables collection, which is reported as an error.
        ArgumentNullException.ThrowIfNull(schema);

        var result = new SchemaValidationResult();

        // This returns early because both the table loop and the cross-reference pass enumerate
        // Tables.
        if (schema.Tables == null)
        {
            result.Errors.Add("Tables collection cannot be null");
            return result;
        }

        // An empty schema is still usable, so the result holds only this warning and no errors.
        if (schema.Tables.Count == 0)
        {
            result.Warnings.Add("Schema contains no tables");
        }

        foreach (var (tableName, table) in schema.Tables)
        {
            ValidateTableInto(tableName, table, result);
        }

        ValidateCrossReferences(schema, result);

        return result;
    }

    /// <summary>
    /// Validates a single encrypted table in isolation.
    /// </summary>
    /// <param name="tableName">The SQL table name.</param>
    /// <param name="table">The table policy.</param>
    /// <returns>A result containing only diagnostics for this table.</returns>
    public SchemaValidationResult ValidateTable(string tableName, SchemaTable table)
    {
        // The table name is not checked for null here; a null or blank name is reported as an
        // error by ValidateTableInto.
        ArgumentNullException.ThrowIfNull(table);

        var result = new SchemaValidationResult();
        ValidateTableInto(tableName, table, result);
        return result;
    }

    /// <summary>
    /// Validates a single field policy in isolation.
    /// </summary>
    /// <param name="tableName">The table this field belongs to.</param>
    /// <param name="fieldKey">The SQL column name.</param>
    /// <param name="field">The field policy.</param>
    /// <returns>A result containing only diagnostics for this field.</returns>
    public SchemaValidationResult ValidateField(string tableName, string fieldKey, SchemaField field)
    {
        ArgumentNullException.ThrowIfNull(field);

        var result = new SchemaValidationResult();
        ValidateFieldInto(tableName, fieldKey, field, result);
        return result;
    }

    private static void ValidateTableInto(string tableName, SchemaTable table, SchemaValidationResult result)
    {
        // The pattern check runs only for a non-blank name, so a blank name yields one error, not
        // two. The fields are validated in either case.
        if (string.IsNullOrWhiteSpace(tableName))
        {
            result.Errors.Add("Table name is required");
        }
        else if (!IdentifierRegex().IsMatch(tableName))
        {
            result.Errors.Add($"Invalid table name format: {tableName}");
        }

        // An empty table is advisory only and does not make the result fail.
        if (table.Count == 0)
        {
            result.Warnings.Add($"Table '{tableName}' contains no encrypted fields");
        }

        foreach (var (fieldKey, field) in table)
        {
            ValidateFieldInto(tableName, fieldKey, field, result);
        }

        // The comparison uses the raw Protection values before parsing, so unparsable values also
        // count toward the distinct set.
        var protectionLevels = table.Values
            .Select(f => f.Protection)
            .Distinct()
            .ToList();

        if (protectionLevels.Count > 1)
        {
            result.Info.Add(
                $"Table '{tableName}' uses multiple protection levels: " +
                $"{string.Join(", ", protectionLevels)}");
        }

        // Only fields whose Active is exactly false are counted.
        var inactiveFieldCount = table.Values.Count(f => f.Active == false);

        if (inactiveFieldCount > 0)
        {
            result.Info.Add($"Table '{tableName}' has {inactiveFieldCount} inactive encrypted fields");
        }

        // The comparison is strict: a table with exactly 50 fields gets no warning, and one with
        // 51 does.
        if (table.Count > ManyFieldsThreshold)
        {
            result.Warnings.Add(
                $"Table '{tableName}' has {table.Count} encrypted fields, which may impact performance");
        }
    }

    private static void ValidateFieldInto(
        string tableName,
        string fieldKey,
        SchemaField field,
        SchemaValidationResult result)
    {
        var resolvedName = $"{tableName}.{(string.IsNullOrWhiteSpace(fieldKey) ? field.Field : fieldKey)}";

        // The error is raised only when both the dictionary key and the field's own name are
        // blank; either one alone is enough.
        if (string.IsNullOrWhiteSpace(fieldKey) && string.IsNullOrWhiteSpace(field.Field))
        {
            result.Errors.Add($"Field name is required in table '{tableName}'");
        }

        if (!string.IsNullOrWhiteSpace(field.Field) &&
            !string.IsNullOrWhiteSpace(fieldKey) &&
            !string.Equals(fieldKey, field.Field, StringComparison.Ordinal))
        {
            result.Warnings.Add(
                $"Field key '{fieldKey}' in table '{tableName}' differs from field name " +
                $"'{field.Field}'; the field name takes precedence");
        }

        // Kept nullable so an unparsed protection level compares unequal to both CLE and ALE, and
        // those pairing checks stay silent for it.
        ProtectionLevel? protection = null;
        if (TryParse(field.Protection, CryptoEnumExtensions.ParseProtectionLevel, out var parsedProtection))
        {
            protection = parsedProtection;
        }
        else
        {
            result.Errors.Add($"Invalid protection level '{field.Protection}' for field '{resolvedName}'");
        }

        SecurityLevel? security = null;
        if (TryParse(field.Security, CryptoEnumExtensions.ParseSecurityLevel, out var parsedSecurity))
        {
            security = parsedSecurity;
        }
        else
        {
            result.Errors.Add($"Invalid security level '{field.Security}' for field '{resolvedName}'");
        }

        // The parsed encoding is discarded because no later rule depends on it.
        if (!TryParse(field.Encoding, CryptoEnumExtensions.ParseEncodingType, out _))
        {
            result.Errors.Add($"Invalid encoding type '{field.Encoding}' for field '{resolvedName}'");
        }

        if (protection == ProtectionLevel.CLE &&
            security is not (SecurityLevel.C or SecurityLevel.S))
        {
            result.Errors.Add($"CLE protection requires security level S or C on field '{resolvedName}'");
        }

        // If protection failed to parse, it is null and not ALE, so security A still produces this
        // error alongside the parse error.
        if (security == SecurityLevel.A && protection != ProtectionLevel.ALE)
        {
            result.Errors.Add($"Security level A may only be used with ALE protection on field '{resolvedName}'");
        }

        // A null security level is exempt here, so an unparsed security level on an ALE field is
        // reported only once, by its parse error.
        if (protection == ProtectionLevel.ALE &&
            security is not (null or SecurityLevel.A))
        {
            result.Errors.Add($"ALE protection requires security level A on field '{resolvedName}'");
        }

        if (protection == ProtectionLevel.CLE && string.IsNullOrWhiteSpace(field.KeyId))
        {
            result.Errors.Add($"Key ID is required for CLE field '{resolvedName}'");
        }

        // The key format is checked on every field that carries a key, not only CLE fields. The
        // pattern accepts lower-case hex only, so "0A1B…" fails where "0a1b…" passes.
        if (!string.IsNullOrWhiteSpace(field.KeyId) && !KeyIdRegex().IsMatch(field.KeyId))
        {
            result.Errors.Add($"Key ID '{field.KeyId}' for field '{resolvedName}' is not a valid key UUID");
        }
    }

    private static void ValidateCrossReferences(Schema schema, SchemaValidationResult result)
    {
        // The dictionary uses default ordinal, case-sensitive comparison, so two spellings of a
        // key differing only in case are counted as separate keys.
        var keyUsage = new Dictionary<string, List<string>>();

        foreach (var (tableName, table) in schema.Tables)
        {
            foreach (var (fieldKey, field) in table)
            {
                // Fields without a key never enter the map, so they can never appear in a
                // key-sharing note.
                if (string.IsNullOrWhiteSpace(field.KeyId))
                {
                    continue;
                }

                if (!keyUsage.TryGetValue(field.KeyId, out var users))
                {
                    keyUsage[field.KeyId] = users = new List<string>();
                }

                users.Add($"{tableName}.{(string.IsNullOrWhiteSpace(field.Field) ? fieldKey : field.Field)}");
            }
        }

        // Key sharing is surfaced as information, not an error.
        foreach (var (keyId, users) in keyUsage)
        {
            // Sharing is reported only when at least two fields use the same key; a key used by a
            // single field produces no note.
            if (users.Count > 1)
            {
                result.Info.Add($"Key ID '{keyId}' is used by multiple fields: {string.Join(", ", users)}");
            }
        }
    }

    /// <summary>
    /// Any exception from the parser, including one caused by a null value, becomes a false return,
    /// so a bad field value is reported as a diagnostic instead of aborting the whole validation.
    /// </summary>
    private static bool TryParse<T>(string? value, Func<string, T> parser, out T parsed)
    {
        try
        {
            parsed = parser(value!);
            return true;
        }
        catch
        {
            parsed = default!;
            return false;
        }
    }
}
