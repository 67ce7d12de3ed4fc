/*
 * Converts RootRulesForAccount to and from JSON whose shape depends on the rule kind: an array
 * holds scheduled rule sets, an object holds one immediate rule set. Read picks the form from the
 * current token and Write from IsScheduled, so either shape round-trips.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Priravik.SDK.Core.Models.Rules;

namespace Priravik.SDK.Core.Models.Rules
{
    public class RootRulesForAccountConverter : JsonConverter<RootRulesForAccount>
    {
        public override RootRulesForAccount Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // An array token means scheduled rules; Deserialize consumes the whole array, leaving
            // the reader on its closing token as a converter must.
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                // A null result becomes an empty array, so FromScheduled gets no null.
                var scheduledRules = JsonSerializer.Deserialize(ref reader, CoreJsonContext.Default.ScheduledRuleSetForAccountArray)
                    ?? Array.Empty<ScheduledRuleSetForAccount>();

                return RootRulesForAccount.FromScheduled(scheduledRules);
            }
            else if (reader.TokenType == JsonTokenType.StartObject)
            {
                var immediateRule = JsonSerializer.Deserialize(ref reader, CoreJsonContext.Default.RuleSetForAccount) ?? new RuleSetForAccount();

                return RootRulesForAccount.FromImmediate(immediateRule);
            }
            else if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            // Any other token, such as a string or number, is rejected.
            throw new JsonException($"Unexpected token type: {reader.TokenType}");
        }

        public override void Write(
            Utf8JsonWriter writer,
            RootRulesForAccount value,
            JsonSerializerOptions options)
        {
            if (value.IsScheduled)
            {
                JsonSerializer.Serialize(writer, value.ScheduledRules, CoreJsonContext.Default.ScheduledRuleSetForAccountArray);
            }
            else
            {
                JsonSerializer.Serialize(writer, value.ImmediateRules, CoreJsonContext.Default.RuleSetForAccount);
            }
        }
    }
}
