using System.Reflection;

namespace JalnoBex.Core;

/// <summary>The running program's version.</summary>
public static class AppVersion
{
    /// <summary>Major.minor.build of the program that started; 1.0.0 when it carries none.</summary>
    public static Version Current() =>
        ((Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly).GetName().Version ?? new Version(1, 0, 0)).WithoutRevision();
}

public static class VersionExtensions
{
    /// <summary>Drops the revision; a missing build becomes 0, so ToString(3) always works.</summary>
    public static Version WithoutRevision(this Version version) => new(version.Major, version.Minor, Math.Max(version.Build, 0));
}
