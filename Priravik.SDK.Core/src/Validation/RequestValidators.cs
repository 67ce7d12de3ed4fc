/*
 * Rejects bad request parameters by throwing ValidationException before anything is built or sent.
 * Each Validate overload checks one parameter type through the shared helpers Require, RequireIds
 * and ValidateWindow. Checks run in order and the first failure throws, so a caller sees one
 * message at a time.
 */
using Priravik.SDK.Core.Exceptions;
using Priravik.SDK.Core.Models;
using Priravik.SDK.Core.Utilities;

namespace Priravik.SDK.Core.Validation;

/// <summary>
/// Checks on request parameters, made before anything is sent.
/// </summary>
internal static class RequestValidators
{
    /// <summary>
    /// Quantity is checked first, then the window. Both dates pass through
    /// DateHelpers.NormalizeToUnixTimestamp, so ValidateWindow compares two values produced the
    /// same way.
    /// </summary>
    public static void Validate(CreateKeysParams parameters)
    {
        ValidateCreateQty(parameters.Qty);
        ValidateWindow(DateHelpers.NormalizeToUnixTimestamp(parameters.StartsOn), DateHelpers.NormalizeToUnixTimestamp(parameters.ExpiresOn));
    }

    public static void Validate(UpdateKeysParams parameters)
    {
        RequireIds(parameters.KeyIds, "key_ids");
        ValidateWindow(DateHelpers.NormalizeToUnixTimestamp(parameters.StartsOn), DateHelpers.NormalizeToUnixTimestamp(parameters.ExpiresOn));
    }

    public static void Validate(AddAccountParams parameters)
    {
        // An empty list is refused here because a loop over zero accounts would otherwise pass.
        if (parameters.Accounts.Count == 0)
            throw new ValidationException("accounts must not be empty.");
        foreach (var account in parameters.Accounts)
        {
            // Each account is checked in turn and the first bad one throws; the hash error names
            // that account's id.
            Require(account.AccountId, "account_id");
            if (!HashGenerators.ValidatePasswordHash(account.Password))
                throw new ValidationException($"Invalid password hash format for account: {account.AccountId}");
        }
    }

    public static void Validate(GetAccountsParams parameters) => RequireIds(parameters.AccountIds, "account_ids");

    public static void Validate(UpdateAccountParams parameters)
    {
        Require(parameters.AccountId, "account_id");
        // Null leaves the password unchanged; a new one travels as a hash, never in cleartext.
        if (parameters.NewPassword != null && !HashGenerators.ValidatePasswordHash(parameters.NewPassword))
            throw new ValidationException($"Invalid password hash format for account: {parameters.AccountId}");
    }

    public static void Validate(AccountGrantsParams parameters)
    {
        Require(parameters.AccountId, "account_id");
        RequireIds(parameters.AccessAccounts, "access_accounts");
        ValidateWindow(DateHelpers.NormalizeToUnixTimestamp(parameters.StartsOn), DateHelpers.NormalizeToUnixTimestamp(parameters.ExpiresOn));
    }

    public static void Validate(OrgGrantsParams parameters)
    {
        Require(parameters.AccountId, "account_id");
        RequireIds(parameters.AccessOrgs, "access_orgs");
        ValidateWindow(DateHelpers.NormalizeToUnixTimestamp(parameters.StartsOn), DateHelpers.NormalizeToUnixTimestamp(parameters.ExpiresOn));
    }

    /// <summary>
    /// This is public, so a quantity can be checked on its own. For example, 0 or -3 throws and 1
    /// passes, and no upper bound is enforced here.
    /// </summary>
    public static void ValidateCreateQty(int qty)
    {
        if (qty < 1)
            throw new ValidationException("qty must be a positive integer.");
    }

    private static void Require(string? value, string name)
    {
        // Only null and "" fail; a string of spaces passes.
        if (string.IsNullOrEmpty(value))
            throw new ValidationException($"{name} is required.");
    }

    private static void RequireIds(IReadOnlyCollection<string>? ids, string name)
    {
        // A null collection, zero entries, or any null or empty entry throws. Duplicate ids are
        // not checked and pass.
        if (ids == null || ids.Count == 0 || ids.Any(string.IsNullOrEmpty))
            throw new ValidationException($"{name} must hold at least one id, and no empty one.");
    }

    private static void ValidateWindow(long? startsOn, long? expiresOn)
    {
        // This is a lifted comparison on long?: when either bound is null the result is false, so
        // an open-ended window passes. Equal bounds such as 100 and 100 pass, while 200 against
        // 100 throws.
        if (startsOn > expiresOn)
            throw new ValidationException("starts_on must not be after expires_on.");
    }
}
