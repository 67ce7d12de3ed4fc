/*
 * Creates ML-KEM-768 key pairs and lets a public-key holder encapsulate a fresh shared secret into
 * a ciphertext. The private-key holder then recovers that same secret from the ciphertext. Each
 * method decodes its key with the one fixed parameter set and builds a new generator, encapsulator
 * or decapsulator, so calls share no state.
 */
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Priravik.SDK.Crypto.PostQuantum;

/// <summary>
/// ML-KEM-768 key encapsulation; keys are BouncyCastle's encoded forms and the secret is 32 bytes.
/// </summary>
public static class MlKem
{
    private static readonly MLKemParameters Parameters = MLKemParameters.ml_kem_768;

    public static (byte[] PublicKey, byte[] PrivateKey) GenerateKeyPair()
    {
        var generator = new MLKemKeyPairGenerator();
        generator.Init(new MLKemKeyGenerationParameters(new SecureRandom(), Parameters));
        var pair = generator.GenerateKeyPair();
        return (((MLKemPublicKeyParameters)pair.Public).GetEncoded(), ((MLKemPrivateKeyParameters)pair.Private).GetEncoded());
    }

    public static (byte[] Ciphertext, byte[] Secret) Encapsulate(byte[] publicKey)
    {
        var encapsulator = new MLKemEncapsulator(Parameters);
        encapsulator.Init(MLKemPublicKeyParameters.FromEncoding(Parameters, publicKey));
        // Both buffer sizes come from the encapsulator, so they follow the parameter set instead
        // of being fixed numbers.
        var ciphertext = new byte[encapsulator.EncapsulationLength];
        var secret = new byte[encapsulator.SecretLength];
        // Encapsulation is randomized, so two calls against one public key give different
        // ciphertexts and different secrets.
        encapsulator.Encapsulate(ciphertext, 0, ciphertext.Length, secret, 0, secret.Length);
        return (ciphertext, secret);
    }

    public static byte[] Decapsulate(byte[] ciphertext, byte[] privateKey)
    {
        var decapsulator = new MLKemDecapsulator(Parameters);
        decapsulator.Init(MLKemPrivateKeyParameters.FromEncoding(Parameters, privateKey));
        var secret = new byte[decapsulator.SecretLength];
        // Only the private key matching the public key used in Encapsulate yields that call's
        // secret.
        decapsulator.Decapsulate(ciphertext, 0, ciphertext.Length, secret, 0, secret.Length);
        return secret;
    }
}
