/*
 * Generates ML-DSA-65 key pairs, then signs and verifies byte arrays with them. Each method builds
 * its own generator or signer, so the fixed parameter set is the only thing the methods share.
 * Keys must be decoded with the same parameters they were generated under.
 */
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Priravik.SDK.Crypto.PostQuantum;

/// <summary>
/// ML-DSA-65 (Dilithium) signatures; keys are BouncyCastle's encoded forms.
/// </summary>
public static class Dilithium
{
    private static readonly MLDsaParameters Parameters = MLDsaParameters.ml_dsa_65;

    public static (byte[] PublicKey, byte[] PrivateKey) GenerateKeyPair()
    {
        var generator = new MLDsaKeyPairGenerator();
        generator.Init(new MLDsaKeyGenerationParameters(new SecureRandom(), Parameters));
        var pair = generator.GenerateKeyPair();
        return (((MLDsaPublicKeyParameters)pair.Public).GetEncoded(), ((MLDsaPrivateKeyParameters)pair.Private).GetEncoded());
    }

    public static byte[] Sign(byte[] data, byte[] privateKey)
    {
        var signer = new MLDsaSigner(Parameters, false);
        signer.Init(true, MLDsaPrivateKeyParameters.FromEncoding(Parameters, privateKey));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    public static bool Verify(byte[] data, byte[] signature, byte[] publicKey)
    {
        var verifier = new MLDsaSigner(Parameters, false);
        // Init(false, ...) puts the signer in verifying mode. A signature that does not match
        // gives false rather than an exception.
        verifier.Init(false, MLDsaPublicKeyParameters.FromEncoding(Parameters, publicKey));
        verifier.BlockUpdate(data, 0, data.Length);
        return verifier.VerifySignature(signature);
    }
}
