// Stand-in for the CSA service: organization settings, the org tree, scrub and SIEM settings, cluster health.
using System.Text.Json.Nodes;

namespace CsaServer;

internal static class OrganizationCommands
{
    public static void Register(Dictionary<string, Command> commands)
    {
        commands["get_organization"] = (call, p) => AdminCommands.Locked(call, () =>
        {
            var org = Visible(call, (string?)p["org_id"]);
            var answer = (JsonObject)org.Settings.DeepClone();
            answer["org_id"] = org.Id;
            answer["org_name"] = org.Name;
            answer["parent_org_id"] = org.ParentId;
            return answer;
        });
        commands["get_org_tree"] = (call, p) => AdminCommands.Locked(call, () =>
        {
            var root = Visible(call, (string?)p["root_org_id"]);
            var (page, next) = AdminCommands.Page(call.State.SubOrgs(root.Id).Select(c => (JsonNode)new JsonObject
            {
                ["org_id"] = c.Org.Id, ["org_name"] = c.Org.Name, ["parent_org_id"] = c.Org.ParentId, ["depth"] = c.Depth,
            }), p);
            return new JsonObject { ["root_org_id"] = root.Id, ["children"] = page, ["next_page_token"] = next };
        });
        commands["update_organization"] = (call, p) => AdminCommands.Locked(call, () =>
        {
            var org = call.State.AdminOrg(call, (string?)p["org_id"]);
            AdminCommands.Merge(org.Settings, p);
            org.Settings.Remove("org_id");
            return new JsonObject();
        });
        commands["get_scrub_settings"] = (call, _) => AdminCommands.Locked(call, () => Own(call).Scrub.DeepClone());
        commands["update_scrub_settings"] = (call, p) => AdminCommands.Locked(call, () =>
        {
            var org = call.State.AdminOrg(call, null);
            AdminCommands.Merge(org.Scrub, p);
            return org.Scrub.DeepClone();
        });
        commands["get_siem_settings"] = (call, _) => AdminCommands.Locked(call, () => Siem(Own(call)));
        commands["update_siem_settings"] = (call, p) => AdminCommands.Locked(call, () =>
        {
            var org = call.State.AdminOrg(call, null);
            AdminCommands.Merge(org.Siem, p);
            return Siem(org);
        });
        commands["get_cluster_health"] = (call, _) =>
        {
            // The server's own cell, and each region it was told to mute, as it would answer them now.
            var regions = call.Server.MutedRegions.Prepend(CsaServerApp.DefaultRegion).Distinct();
            return new JsonObject
            {
                ["cells"] = new JsonArray(regions.Select(r => (JsonNode)new JsonObject
                {
                    ["cell_id"] = r == CsaServerApp.DefaultRegion ? call.Server.Endpoint : $"{call.Server.Endpoint}/regions/{r}",
                    ["region"] = r,
                    ["healthy"] = !call.Server.MutedRegions.Contains(r),
                }).ToArray()),
            };
        };
    }

    /// <summary>An org the caller belongs to or is above: its own when none is named.</summary>
    private static Org Visible(Call call, string? orgId)
    {
        var org = call.State.Orgs.GetValueOrDefault(orgId ?? call.Caller.OrgId) ?? throw new CsaError(404, $"org not found: {orgId}");
        return call.State.OrgChain(org.Id).Any(o => o.Id == call.Caller.OrgId) ? org : throw new CsaError(403, $"org not visible: {org.Id}");
    }

    private static Org Own(Call call) => call.State.Orgs[call.Caller.OrgId];

    /// <summary>The credential is write-only: it is kept but never sent back.</summary>
    private static JsonNode Siem(Org org)
    {
        var answer = (JsonObject)org.Siem.DeepClone();
        answer.Remove("credential");
        return answer;
    }
}
