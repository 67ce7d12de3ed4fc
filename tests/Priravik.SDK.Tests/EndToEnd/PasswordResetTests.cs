/*
 * Runs the full password reset flow. The reset request puts one token in the server's outbox for
 * the account's email, a wrong token is refused, and the mailed token sets a new password hash.
 * After the reset the SDK holds no protocol keys, the new password connects, and the fixture's old
 * password no longer does.
 */
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Utilities;

namespace Priravik.SDK.Tests.EndToEnd;

public class PasswordResetTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task ResetsThePasswordWithTheMailedToken()
    {
        await using var sdk = await fixture.ConnectAsync();
        var accountId = JwtValidation.TokenIdentity(sdk.State.Token).AccountId;

        await sdk.Auth.InitiatePasswordResetAsync(new InitiatePasswordResetParams { AccountId = accountId, EmailAddress = fixture.Account });
        // Exactly one message is in the outbox, and it is addressed to the fixture's account.
        var (email, token) = Assert.Single(fixture.Server.PasswordResetOutbox);
        Assert.Equal(fixture.Account, email);

        // The reset carries a hash made by the SDK's own generator from the account and the new
        // password, not the plain password.
        var newHash = Cy4SDK.GeneratePasswordHash(sdk.Config.Account, "new-password");
        // A token of 64 zeros cannot match the mailed one, so this confirm must fail.
        var wrongToken = new ConfirmPasswordResetParams { Account = sdk.Config.Account, PasswordHash = newHash, Token = new string('0', 64) };
        await Assert.ThrowsAsync<CsaException>(() => sdk.Auth.ConfirmPasswordResetAsync(wrongToken));
        await sdk.Auth.ConfirmPasswordResetAsync(new ConfirmPasswordResetParams { Account = sdk.Config.Account, PasswordHash = newHash, Token = token });

        Assert.Null(sdk.State.ProtocolKeys);
        await using var renewed = await fixture.ConnectAsAsync(fixture.Account, "new-password");
        Assert.NotNull(renewed.State.Token);
        // The fixture's default connection still uses the old password, so it must now be refused.
        await Assert.ThrowsAsync<CsaException>(() => fixture.ConnectAsync());
    }
}
