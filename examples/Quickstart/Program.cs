// Activates a client against a CSA server, gets a token, creates two keys and encrypts and
// decrypts a value under one of them.
using Priravik.SDK;
using Priravik.SDK.Core.Constants;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Storage;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: Quickstart <csa endpoint> <org id> <account name> <password>");
    return 1;
}

// The control key comes from PRIRAVIK_CONTROL_KEY; nothing is saved to disk.
await using var sdk = Cy4SDK.FromCredentials(args[0], args[1], args[2], args[3],
    storagePolicy: new StoragePolicy { AutoSave = false },
    options: new SdkOptions { ControlKey = Environment.GetEnvironmentVariable("PRIRAVIK_CONTROL_KEY") });

await sdk.Auth.ActivateClientAsync();
await sdk.EnsureAuthorizedAsync();
Console.WriteLine($"token valid until {sdk.GetTokenInfo()?.Expiry:u}, CSA {sdk.CsaVersion()}");

var keys = await sdk.Keys.CreateAsync(new CreateKeysParams { Qty = 2 });
Console.WriteLine($"created keys {string.Join(", ", keys.Results.Select(k => k.Id))}");

var encrypted = await sdk.Crypto.EncryptValueAsync("Hello, CSA", new EncryptValueParams
{
    KeyId = keys.Results[0].Id,
    Security = SecurityLevel.G,
    Protection = ProtectionLevel.E,
    Encoding = EncodingType.H,
    Nomadic = true,
    IncludeChecksum = true,
});
Console.WriteLine($"encrypted: {encrypted}");
Console.WriteLine($"decrypted: {await sdk.Crypto.DecryptValueAsync(encrypted, new DecryptValueParams())}");
return 0;
