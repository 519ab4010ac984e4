namespace JalnoBex.Isolation;

using System.Collections.Generic;
using JalnoBex.Core;

/// <summary>
/// The limits a Linux worker gets, in the order they are set.
/// </summary>
internal static class LinuxLimitPlan
{
    /// <summary>Resource id for the data-size limit (see <c>&lt;sys/resource.h&gt;</c>).</summary>
    public const int RlimitData = 2;

    /// <summary>Core-dump size limit — off for the worker.</summary>
    public const int RlimitCore = 4;

    /// <summary>
    /// Core dumps always come first and are always turned off; the data limit is added only for a
    /// positive cap, and the soft and hard values are equal.
    /// </summary>
    public static IReadOnlyList<(int Resource, RLimit Limit)> For(long memoryLimitBytes)
    {
        var plan = new List<(int Resource, RLimit Limit)>
        {
            (RlimitCore, new RLimit { Current = 0, Maximum = 0 }),
        };

        if (memoryLimitBytes > 0)
        {
            // Hard equals soft, so the worker cannot raise its own limit again afterwards.
            plan.Add((RlimitData, new RLimit { Current = (ulong)memoryLimitBytes, Maximum = (ulong)memoryLimitBytes }));
        }

        return plan;
    }
}
