/*
 * Reads and writes RootRulesForOrg as either a JSON array of scheduled org rule sets or one JSON
 * object holding an immediate rule set. Read chooses the form from the current token and Write
 * from IsScheduled, so the written shape matches what Read accepts.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Priravik.SDK.Core.Models.Rules;

namespace Priravik.SDK.Core.Models.Rules
{
    public class RootRulesForOrgConverter : JsonConverter<RootRulesForOrg>
    {
        public override RootRulesForOrg Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                var scheduledRules = JsonSerializer.Deserialize(ref reader, CoreJsonContext.Default.ScheduledRuleSetForOrgArray)
                    ?? Array.Empty<ScheduledRuleSetForOrg>();

                return RootRulesForOrg.FromScheduled(scheduledRules);
            }
            else if (reader.TokenType == JsonTokenType.StartObject)
            {
                // An object becomes one immediate rule set; a null result is replaced with a
                // default RuleSetForOrg.
                var immediateRule = JsonSerializer.Deserialize(ref reader, CoreJsonContext.Default.RuleSetForOrg) ?? new RuleSetForOrg();

                return RootRulesForOrg.FromImmediate(immediateRule);
            }
            else if (reader.TokenType == JsonTokenType.Null)
            {
                // A JSON null yields a null RootRulesForOrg rather than an empty wrapper.
                return null;
            }

            throw new JsonException($"Unexpected token type: {reader.TokenType}");
        }

        public override void Write(
            Utf8JsonWriter writer,
            RootRulesForOrg value,
            JsonSerializerOptions options)
        {
            // Both branches use CoreJsonContext metadata, the same that Read uses for each shape.
            if (value.IsScheduled)
            {
                JsonSerializer.Serialize(writer, value.ScheduledRules, CoreJsonContext.Default.ScheduledRuleSetForOrgArray);
            }
            else
            {
                JsonSerializer.Serialize(writer, value.ImmediateRules, CoreJsonContext.Default.RuleSetForOrg);
            }
        }
    }
}
