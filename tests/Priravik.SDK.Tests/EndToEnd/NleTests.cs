/*
 * Checks the SDK's Nle arithmetic against sums computed by the server. Values masked by adding
 * each key's value are recovered from a weighted database sum, once for each kind of control. All
 * sums wrap modulo two to the 64, which is why every product and addition is unchecked; a
 * coefficient of ulong.MaxValue therefore acts as minus one.
 */
using Priravik.SDK.Core;
using Priravik.SDK.Core.Models;

namespace Priravik.SDK.Tests.EndToEnd;

public class NleTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task SumsKeyValuesAndRecoversADatabaseSumWithEachControl()
    {
        await using var sdk = await fixture.ConnectAsync();
        var keys = (await sdk.Keys.CreateAsync(new CreateKeysParams { Qty = 6 })).Results;
        var ids = keys.Take(3).Select(k => k.Id).ToList();
        var controlIds = keys.Skip(3).Select(k => k.Id).ToList();
        ulong[] data = [5, 7, 11];
        List<ulong> coefficients = [1, 2, ulong.MaxValue];
        // Computes a weighted sum with wrap-around. For data 5, 7 and 11 with coefficients 1, 2
        // and MaxValue it gives 5 + 14 - 11 = 8, modulo two to the 64.
        ulong Weighted(IEnumerable<ulong> values) => values.Zip(coefficients, (v, c) => unchecked(v * c)).Aggregate(0UL, (s, v) => unchecked(s + v));
        var keyValues = keys.Select(k => Nle.KeyValue(k.Key)).ToList();
        var controlSum = Weighted(keyValues.Skip(3));
        var material = keys[5].Key;
        // What a database holds: each value plus its key's value, summed with the coefficients.
        var databaseSum = Weighted(data.Zip(keyValues, (x, v) => unchecked(x + v)));
        var expected = Weighted(data);

        var sum = await sdk.Keys.SumKeysAsync(new SumKeysParams { KeyIds = ids, Coefficients = coefficients, Exponent = 64 });
        Assert.Equal(Weighted(keyValues.Take(3)), ulong.Parse(sum.Sum));

        // A control sum of zero adds nothing, so decrypt only has to remove the weighted key
        // values.
        Assert.Equal(expected, await sdk.Keys.NleDecryptAsync(databaseSum, ids, 64, NleControl.FromSum(0), coefficients));
        // Without coefficients or a control the plain sum is recovered: 5 + 7 + 11 = 23.
        Assert.Equal(23UL, await sdk.Keys.NleDecryptAsync(data.Zip(keyValues, (x, v) => unchecked(x + v)).Aggregate(0UL, (s, v) => unchecked(s + v)), ids, 64));
        // A key-id control adds the weighted values of the last three keys, which decrypt fetches
        // and removes.
        Assert.Equal(expected, await sdk.Keys.NleDecryptAsync(unchecked(databaseSum + controlSum), ids, 64, NleControl.FromKeyIds(controlIds), coefficients));
        // With a 32-bit exponent only the low 32 bits of the result come back, so the expected
        // value is masked the same way.
        Assert.Equal(expected & 0xffffffff, await sdk.Keys.NleDecryptAsync(unchecked(databaseSum + 1000), ids, 32, NleControl.FromSum(1000), coefficients));
        // A private control adds a constant derived from key material and the coefficients.
        // Decrypt is given the same material so that it can remove the constant.
        Assert.Equal(expected, await sdk.Keys.NleDecryptAsync(unchecked(databaseSum + Nle.ControlSumConstant(material, 64, coefficients)), ids, 64, NleControl.Private(material), coefficients));
    }
}
