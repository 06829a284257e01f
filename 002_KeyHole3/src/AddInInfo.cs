using System.Globalization;
using System.Reflection;

namespace KeyHole3;

/// <summary>The add-in's version and build time, as its own assembly records them.</summary>
internal static class AddInInfo
{
    private static readonly Assembly Self = typeof(AddInInfo).Assembly;

    /// <summary>e.g. "1.0.0"; a source revision after '+' is left off.</summary>
    public static string Version { get; } =
        (Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? Self.GetName().Version?.ToString(3) ?? "0.0.0").Split('+')[0];

    /// <summary>When the build ran (UTC); null when the build did not record it.</summary>
    public static DateTime? BuildTimeUtc { get; } =
        DateTime.TryParse(Self.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildTimeUtc")?.Value,
                          CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var built) ? built : null;

    /// <summary>e.g. "EvlaRen add-in 1.0.0 (built 2026-10-08 14:05 UTC)".</summary>
    public static string Summary =>
        $"EvlaRen add-in {Version}" + (BuildTimeUtc is { } t ? $" (built {t:yyyy-MM-dd HH:mm} UTC)" : "");
}
