/*
 * Checks a remote JSON manifest to decide whether a newer build than the running assembly exists.
 * CheckForUpdateAsync downloads and deserializes the manifest, validates it, compares its version
 * with CurrentVersion and wraps the outcome in an UpdateCheckResult from one of three factory
 * methods. CurrentVersion is resolved once per instance from assembly metadata. Every failure
 * becomes a Failed result except cancellation requested through the caller's token, which is
 * rethrown.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace DortaTor.Services;

public sealed class UpdateService
{
    private const string UpdateManifestUrl = "https://updates.example/projects/launcher/update.json";

    private readonly HttpClient _httpClient = new();

    public Version CurrentVersion { get; } = ResolveCurrentVersion();

    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync(ServiceAddress.Resolve(UpdateManifestUrl), cancellationToken);
            response.EnsureSuccessStatusCode();

            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(
                contentStream,
                JsonOptions,
                cancellationToken);

            // A missing field or an unparsable version gets the same message as malformed JSON.
            // TryParse comes last, so latestVersion is only read after it succeeds.
            if (manifest is null ||
                string.IsNullOrWhiteSpace(manifest.Version) ||
                string.IsNullOrWhiteSpace(manifest.InstallerUrl) ||
                !Version.TryParse(manifest.Version, out var latestVersion))
            {
                return UpdateCheckResult.Failed(CurrentVersion, "Update information is invalid.");
            }

            if (latestVersion <= CurrentVersion)
            {
                return UpdateCheckResult.UpToDate(CurrentVersion);
            }

            return UpdateCheckResult.UpdateAvailable(
                CurrentVersion,
                latestVersion,
                manifest.InstallerUrl.Trim(),
                manifest.Notes?.Trim());
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter lets cancellations not caused by this token, such as an HttpClient
            // timeout, fall through to the general catch and be reported as unreachable.
            throw;
        }
        catch (JsonException)
        {
            return UpdateCheckResult.Failed(CurrentVersion, "Update information is invalid.");
        }
        catch
        {
            return UpdateCheckResult.Failed(CurrentVersion, "Unable to reach the update server right now.");
        }
    }

    private static Version ResolveCurrentVersion()
    {
        var assembly = typeof(UpdateService).Assembly;
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // Drops build metadata after '+': "1.4.2+abc123" becomes "1.4.2". Without it, TryParse
            // would fail on the suffix.
            var numericVersion = informationalVersion.Split('+', StringSplitOptions.TrimEntries)[0];
            if (Version.TryParse(numericVersion, out var parsedVersion))
            {
                return parsedVersion;
            }
        }

        // This is used when the informational version is absent or not numeric.
        return assembly.GetName().Version ?? new Version(1, 0, 0, 0);
    }

    /// <summary>
    /// Case-insensitive matching lets camelCase keys such as "installerUrl" bind to the record's
    /// constructor parameters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Status decides which optional fields are set. LatestVersion, InstallerUrl and Notes are set
    /// only for UpdateAvailable, and ErrorMessage only for Failed.
    /// </summary>
    public sealed record UpdateCheckResult(
        Version CurrentVersion,
        UpdateCheckStatus Status,
        Version? LatestVersion,
        string? InstallerUrl,
        string? Notes,
        string? ErrorMessage)
    {
        public bool IsUpdateAvailable => Status == UpdateCheckStatus.UpdateAvailable;
        public bool IsUpToDate => Status == UpdateCheckStatus.UpToDate;
        public bool IsFailed => Status == UpdateCheckStatus.Failed;

        public static UpdateCheckResult UpToDate(Version currentVersion) =>
            new(currentVersion, UpdateCheckStatus.UpToDate, null, null, null, null);

        public static UpdateCheckResult UpdateAvailable(Version currentVersion, Version latestVersion, string installerUrl, string? notes) =>
            new(currentVersion, UpdateCheckStatus.UpdateAvailable, latestVersion, installerUrl, notes, null);

        public static UpdateCheckResult Failed(Version currentVersion, string errorMessage) =>
            new(currentVersion, UpdateCheckStatus.Failed, null, null, null, errorMessage);
    }

    /// <summary>
    /// Keys missing from the JSON arrive as null despite the non-nullable annotations. The checks
    /// in CheckForUpdateAsync handle that case.
    /// </summary>
    public sealed record UpdateManifest(
        string Version,
        string InstallerUrl,
        string? Notes);
}
