using JalnoBex.Core;

namespace JalnoBex.Client.Core;

public static class TrustPolicy
{
    /// <summary>
    /// Checks a job's origin identifiers against the client's trust lists.
    /// Returns null if the job is acceptable, otherwise the reason to refuse it.
    /// Empty lists mean "no restriction".
    /// </summary>
    public static string? Evaluate(JobView job, ClientSettings settings)
    {
        // When a trust list is set, a job without a tenant is refused; names match
        // case-insensitively.
        if (settings.TrustedTenants.Count > 0)
        {
            if (job.Tenant == null || !settings.TrustedTenants.Contains(job.Tenant, StringComparer.OrdinalIgnoreCase))
                return "Tenant '" + (job.Tenant ?? "(none)") + "' is not in the list of trusted tenants.";
        }
        // Environments are checked only after the tenant passes, so a refusal names the first rule
        // the job breaks.
        if (settings.TrustedEnvironments.Count > 0)
        {
            if (job.Environment == null || !settings.TrustedEnvironments.Contains(job.Environment, StringComparer.OrdinalIgnoreCase))
                return "Environment '" + (job.Environment ?? "(none)") + "' is not in the list of trusted environments.";
        }
        return null;
    }
}
