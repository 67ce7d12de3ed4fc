using System.Text.Json;
using System.Text.Json.Serialization;
using Priravik.SDK.Http.Models;

namespace Priravik.SDK.Http;

// 1. Send Request
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(RequestPayload))]

// 2. Read Token Response
[JsonSerializable(typeof(TokenResponseData))]

// 3. Read Server Response
[JsonSerializable(typeof(CsaRawResponse))]
internal partial class SdkJsonContext : JsonSerializerContext;
