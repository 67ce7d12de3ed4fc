using Priravik.SDK.Core.Constants;
using Priravik.SDK.Core.Delegates;

namespace Priravik.SDK.Core.Models;

/// <summary>
/// Parameters of EncryptValueAsync; a per-call DiversifyFn wins over the SDK's.
/// </summary>
public class EncryptValueParams
{
    public string? KeyId { get; set; }
    public SecurityLevel Security { get; set; }
    public ProtectionLevel Protection { get; set; }
    public EncodingType Encoding { get; set; }
    /// <summary>
    /// A nomadic value carries its key id and levels in a wrapper, and needs IncludeChecksum.
    /// </summary>
    public bool Nomadic { get; set; }
    public bool IncludeChecksum { get; set; }
    /// <summary>
    /// Opts in to non-nomadic RLE under security C, which shares one keystream across values.
    /// </summary>
    public bool AllowRawRle { get; set; }
    public DiversifyFn? DiversifyFn { get; set; }
    /// <summary>
    /// Applied to the finished ciphertext before it is returned.
    /// </summary>
    public Func<string, string>? FormatFn { get; set; }
}

/// <summary>
/// Parameters of DecryptValueAsync; a nomadic value's wrapper overrides KeyId and the levels.
/// </summary>
public class DecryptValueParams
{
    public string? KeyId { get; set; }
    public SecurityLevel Security { get; set; }
    public ProtectionLevel Protection { get; set; }
    public EncodingType Encoding { get; set; }
    public bool Nomadic { get; set; }
    public bool IncludeChecksum { get; set; }
    /// <summary>
    /// Returned instead of throwing when decryption fails with a maskable error.
    /// </summary>
    public string? Mask { get; set; }
    public DiversifyFn? DiversifyFn { get; set; }
}

/// <summary>
/// Parameters of EncryptRawAsync; raw values are never nomadic.
/// </summary>
public class EncryptRawParams
{
    public string? KeyId { get; set; }
    public SecurityLevel Security { get; set; }
    public ProtectionLevel Protection { get; set; }
    public EncodingType Encoding { get; set; }
    public bool IncludeChecksum { get; set; }
    public bool AllowRawRle { get; set; }
    public DiversifyFn? DiversifyFn { get; set; }
}

/// <summary>
/// Parameters of DecryptRawAsync; they must repeat those used to encrypt, as a raw value carries none.
/// </summary>
public class DecryptRawParams
{
    public string? KeyId { get; set; }
    public SecurityLevel Security { get; set; }
    public ProtectionLevel Protection { get; set; }
    public EncodingType Encoding { get; set; }
    public bool IncludeChecksum { get; set; }
    public DiversifyFn? DiversifyFn { get; set; }
}
