/*
 * Creates one SplitEndpoint per split command, grouped under five domain prefixes, and records
 * each in a shared list as it is built. Static field initializers run in textual order, so _all
 * fills in declaration order and All lists the descriptors in that order. CsaVersionGate.Supports
 * searches All by request name and takes the first match. Callers compare descriptors by
 * reference, so each public field must stay the one instance that the list holds.
 */
namespace Priravik.SDK.Http.Protocol;

/// <summary>
/// The split endpoint descriptors. Each request name is the snake_case command; its response name
/// adds <c>_response</c>. Every descriptor is a single instance, since callers compare by reference.
/// </summary>
internal static class CsaSplitEndpoints
{
    /// <summary>
    /// These are the domain prefixes passed as the first argument of Add; several commands share
    /// each one.
    /// </summary>
    private const string Auth = "auth";
    private const string Keys = "keys";
    private const string Admin = "admin";
    private const string Org = "org";
    private const string Reporting = "reporting";

    // Declared before the descriptors, so it exists when their initializers add to it.
    private static readonly List<SplitEndpoint> _all = new();

    /// <summary>Every descriptor, for looking one up by command.</summary>
    public static IReadOnlyList<SplitEndpoint> All => _all;

    /// <summary>
    /// The auth commands are declared first, so they are the first four entries of All. Moving a
    /// field here moves its descriptor within the list.
    /// </summary>
    public static readonly SplitEndpoint ACTIVATE_CLIENT = Add(Auth, "activate_client");
    public static readonly SplitEndpoint TOKEN = Add(Auth, "get_api_token");
    public static readonly SplitEndpoint INITIATE_PASSWORD_RESET = Add(Auth, "initiate_password_reset");
    public static readonly SplitEndpoint CONFIRM_PASSWORD_RESET = Add(Auth, "confirm_password_reset");

    /// <summary>
    /// The eleven key commands all share the keys prefix and follow the auth entries in All.
    /// </summary>
    public static readonly SplitEndpoint CREATE_KEYS = Add(Keys, "create_keys");
    public static readonly SplitEndpoint GET_KEYS = Add(Keys, "get_keys");
    public static readonly SplitEndpoint GET_KEY_ATTRIBUTES = Add(Keys, "get_key_attributes");
    public static readonly SplitEndpoint UPDATE_KEYS = Add(Keys, "update_keys");
    public static readonly SplitEndpoint DELETE_KEYS = Add(Keys, "delete_keys");
    public static readonly SplitEndpoint RESTORE_KEYS = Add(Keys, "restore_keys");
    public static readonly SplitEndpoint PURGE_KEYS = Add(Keys, "purge_keys");
    public static readonly SplitEndpoint GET_DELETED_KEYS = Add(Keys, "get_deleted_keys");
    public static readonly SplitEndpoint GET_ACCESS_PATHS = Add(Keys, "get_access_paths");
    public static readonly SplitEndpoint GET_KEY_STATS = Add(Keys, "get_key_stats");
    public static readonly SplitEndpoint SUM_KEYS = Add(Keys, "sum_keys");

    /// <summary>
    /// The admin prefix covers account, grant, org creation, transfer and govern commands.
    /// </summary>
    public static readonly SplitEndpoint ADD_ACCOUNT = Add(Admin, "add_account");
    public static readonly SplitEndpoint GET_ACCOUNTS = Add(Admin, "get_accounts");
    public static readonly SplitEndpoint GET_ACCOUNT_TREE = Add(Admin, "get_account_tree");
    public static readonly SplitEndpoint GET_SHARED_ACCOUNTS = Add(Admin, "get_shared_accounts");
    public static readonly SplitEndpoint GET_SHARED_ORGS = Add(Admin, "get_shared_orgs");
    public static readonly SplitEndpoint DELETE_ACCOUNT = Add(Admin, "delete_account");
    public static readonly SplitEndpoint UPDATE_ACCOUNT = Add(Admin, "update_account");
    public static readonly SplitEndpoint ACCOUNT_GRANTS = Add(Admin, "account_grants");
    public static readonly SplitEndpoint ORG_GRANTS = Add(Admin, "org_grants");
    public static readonly SplitEndpoint ADD_ORG = Add(Admin, "add_org");
    public static readonly SplitEndpoint TRANSFER_ACCOUNT = Add(Admin, "transfer_account");
    public static readonly SplitEndpoint GOVERN = Add(Admin, "govern");

    /// <summary>
    /// The org prefix groups organization, scrub, SIEM and cluster-health reads and updates.
    /// </summary>
    public static readonly SplitEndpoint GET_ORGANIZATION = Add(Org, "get_organization");
    public static readonly SplitEndpoint GET_ORG_TREE = Add(Org, "get_org_tree");
    public static readonly SplitEndpoint UPDATE_ORGANIZATION = Add(Org, "update_organization");
    public static readonly SplitEndpoint GET_SCRUB_SETTINGS = Add(Org, "get_scrub_settings");
    public static readonly SplitEndpoint UPDATE_SCRUB_SETTINGS = Add(Org, "update_scrub_settings");
    public static readonly SplitEndpoint GET_SIEM_SETTINGS = Add(Org, "get_siem_settings");
    public static readonly SplitEndpoint UPDATE_SIEM_SETTINGS = Add(Org, "update_siem_settings");
    public static readonly SplitEndpoint GET_CLUSTER_HEALTH = Add(Org, "get_cluster_health");

    /// <summary>
    /// The reporting commands are declared last, so they are the final three entries of All.
    /// </summary>
    public static readonly SplitEndpoint GET_USAGE_DATA = Add(Reporting, "get_usage_data");
    public static readonly SplitEndpoint GET_REQUEST_LOG = Add(Reporting, "get_request_log");
    public static readonly SplitEndpoint GET_BILLING_REPORT = Add(Reporting, "get_billing_report");

    /// <summary>
    /// Add does not check for a repeated command. A duplicate would add a second entry, and a
    /// lookup by request name would find the earlier one.
    /// </summary>
    private static SplitEndpoint Add(string domainPrefix, string command)
    {
        // The third argument is the command with "_response" appended. For example, Add(Auth,
        // "get_api_token") passes "get_api_token" and "get_api_token_response".
        var endpoint = new SplitEndpoint(domainPrefix, command, command + "_response");
        // The list holds the same instance that is returned and stored in the public field, so
        // reference comparisons against entries of All hold.
        _all.Add(endpoint);
        return endpoint;
    }
}
