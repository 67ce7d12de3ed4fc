using System.Text.Json.Serialization;

namespace Priravik.SDK.Core.Models;

/// <summary>
/// The control component that an NLE decryption removes from a database sum: none, a constant
/// derived from material, an explicit sum, or one control key per row. The default value is the
/// "none" control.
/// </summary>
public readonly struct NleControl
{
    private readonly IReadOnlyList<string>? _keyIds;

    private NleControl(string? material, ulong? sum, IReadOnlyList<string>? keyIds)
    {
        Material = material;
        Sum = sum;
        _keyIds = keyIds;
    }

    public bool IsNone => Material == null && Sum == null && _keyIds == null;

    public string? Material { get; }

    public ulong? Sum { get; }

    /// <summary>
    /// Empty unless the control was made from key ids.
    /// </summary>
    public IReadOnlyList<string> KeyIds => _keyIds ?? [];

    /// <summary>
    /// The private control: the NLE value of the hex material, taken once per row, or weighted by
    /// the coefficients (the per-key <c>nle_private_offset</c>) when they are given.
    /// </summary>
    public static NleControl Private(string material) => new(material, null, null);

    public static NleControl FromSum(ulong sum) => new(null, sum, null);

    /// <summary>
    /// One control key per data key, summed with the same coefficients.
    /// </summary>
    public static NleControl FromKeyIds(IEnumerable<string> keyIds) => new(null, null, keyIds.ToList());
}

/// <summary>
/// A request to sum key values remotely, at most 10000 keys at a time.
/// </summary>
public class SumKeysParams
{
    [JsonPropertyName("key_ids")]
    public List<string> KeyIds { get; set; } = new();

    /// <summary>
    /// Not sent: the service sums modulo 2^64, and the client reduces by 2^exponent.
    /// </summary>
    [JsonIgnore]
    public int Exponent { get; set; }

    /// <summary>
    /// One per key id when set; sent as strings so that values above 2^53 keep their precision.
    /// </summary>
    [JsonPropertyName("coefficients")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    public List<ulong>? Coefficients { get; set; }
}

/// <summary>
/// The remote sum of the key values, modulo 2^64.
/// </summary>
public class SumKeysResponse
{
    /// <summary>
    /// A decimal string, since a sum modulo 2^64 can exceed what a JSON number holds exactly.
    /// </summary>
    [JsonPropertyName("sum")]
    public string Sum { get; set; } = "0";
}
