using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using QualeNia.Core.Models;

namespace QualeNia.Core.Services;

/// <summary>
/// Talks to the update server: reads a channel's latest.json and downloads releases, verifying
/// each against its SHA-256 before it is kept. Results carry the error; nothing is thrown.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    private const string UpdateUrlVariable = "QUALENIA_UPDATE_URL";

    // latest.json uses snake_case names (latest_version, download_url, zip_sha256, ...).
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly string _productName;

    public UpdateClient(HttpClient? http, string productName)
    {
        _ownsHttp = http is null;
        _http = http ?? new HttpClient();
        _productName = productName;
    }

    // Read on each call so a changed QUALENIA_UPDATE_URL takes effect without a new client.
    private string BaseUrl
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable(UpdateUrlVariable);
            return string.IsNullOrWhiteSpace(configured)
                ? $"https://updates.{_productName.ToLowerInvariant()}.app"
                : configured.Trim().TrimEnd('/');
        }
    }

    public async Task<UpdateOperationResult<UpdateCheckResult>> CheckForUpdatesAsync(
        string platformId,
        string currentVersion,
        string channel,
        Action<UpdateFlowState>? onStateChanged)
    {
        onStateChanged?.Invoke(UpdateFlowState.Checking);
        try
        {
            using var response = await _http.GetAsync($"{BaseUrl}/{platformId}/{channel}/latest.json");
            response.EnsureSuccessStatusCode();
            var latest = await response.Content.ReadFromJsonAsync<UpdateResponse>(JsonOptions)
                ?? throw new InvalidDataException("The update server sent an empty latest.json.");

            return Succeeded(new UpdateCheckResult
            {
                Availability = Compare(currentVersion, latest),
                Response = latest,
                CurrentVersion = currentVersion,
                LatestVersion = latest.LatestVersion,
                MinSupportedVersion = latest.MinSupportedVersion,
            }, onStateChanged);
        }
        catch (Exception ex)
        {
            return Failed<UpdateCheckResult>(ex, onStateChanged);
        }
    }

    public async Task<UpdateOperationResult<string?>> DownloadReleaseAsync(
        string url,
        string path,
        string? sha256,
        Action<UpdateFlowState>? onStateChanged,
        Action<long, long?>? onProgress)
    {
        onStateChanged?.Invoke(UpdateFlowState.Downloading);
        try
        {
            await DownloadVerifiedAsync(url, path, sha256, onProgress);
            return Succeeded<string?>(path, onStateChanged);
        }
        catch (Exception ex)
        {
            return Failed<string?>(ex, onStateChanged);
        }
    }

    /// <summary>
    /// Downloads and verifies the zip, extracts it into a folder named after the zip beside it, and
    /// returns the <paramref name="bundleName"/> folder inside.
    /// </summary>
    public async Task<UpdateOperationResult<string?>> DownloadAndExtractZipAsync(
        string zipUrl,
        string zipPath,
        string sha256,
        string bundleName,
        Action<UpdateFlowState>? onStateChanged,
        Action<long, long?>? onProgress,
        bool deleteZipAfterExtract)
    {
        onStateChanged?.Invoke(UpdateFlowState.Downloading);
        try
        {
            await DownloadVerifiedAsync(zipUrl, zipPath, sha256, onProgress);

            // Example: ".../QualeNia-1.1.0.zip" extracts into ".../QualeNia-1.1.0/".
            var extractDirectory = Path.ChangeExtension(zipPath, null);
            ZipFile.ExtractToDirectory(zipPath, extractDirectory, overwriteFiles: true);
            if (deleteZipAfterExtract)
                File.Delete(zipPath);

            var bundlePath = Path.Combine(extractDirectory, bundleName);
            if (!Directory.Exists(bundlePath))
                throw new InvalidDataException($"The update zip has no {bundleName} folder.");

            return Succeeded<string?>(bundlePath, onStateChanged);
        }
        catch (Exception ex)
        {
            return Failed<string?>(ex, onStateChanged);
        }
    }

    public void Dispose()
    {
        // A caller's HttpClient stays with the caller.
        if (_ownsHttp)
            _http.Dispose();
    }

    /// <summary>
    /// Streams <paramref name="url"/> into "<paramref name="path"/>.part" while hashing it, and
    /// moves it over <paramref name="path"/> only when the SHA-256 matches. Throws on any failure;
    /// the partial file is removed first.
    /// </summary>
    private async Task DownloadVerifiedAsync(string url, string path, string? sha256, Action<long, long?>? onProgress)
    {
        // Nothing is fetched without a hash to check it against.
        if (string.IsNullOrWhiteSpace(sha256))
            throw new InvalidOperationException("The release has no SHA-256 to verify the download against.");

        var partPath = path + ".part";
        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // Null when the server sends no Content-Length.
            var total = response.Content.Headers.ContentLength;

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var target = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    onProgress?.Invoke(received, total);
                }
            }

            var actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!string.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The download's SHA-256 did not match: expected {sha256.Trim()}, got {actual}.");

            File.Move(partPath, path, overwrite: true);
        }
        catch
        {
            if (File.Exists(partPath))
                File.Delete(partPath);
            throw;
        }
    }

    // current < min → Mandatory, current < latest → Available, else UpToDate. A missing minimum
    // counts as 0.0.0; any version that does not parse gives None.
    private static UpdateAvailability Compare(string currentVersion, UpdateResponse latest)
    {
        var minText = string.IsNullOrWhiteSpace(latest.MinSupportedVersion) ? "0.0.0" : latest.MinSupportedVersion;
        if (!Version.TryParse(currentVersion, out var current)
            || !Version.TryParse(latest.LatestVersion, out var newest)
            || !Version.TryParse(minText, out var minimum))
            return UpdateAvailability.None;

        if (current < minimum)
            return UpdateAvailability.Mandatory;
        return current < newest ? UpdateAvailability.Available : UpdateAvailability.UpToDate;
    }

    private static UpdateOperationResult<T> Succeeded<T>(T value, Action<UpdateFlowState>? onStateChanged)
    {
        onStateChanged?.Invoke(UpdateFlowState.Idle);
        return new UpdateOperationResult<T> { State = UpdateFlowState.Idle, Value = value };
    }

    private static UpdateOperationResult<T> Failed<T>(Exception error, Action<UpdateFlowState>? onStateChanged)
    {
        onStateChanged?.Invoke(UpdateFlowState.Failed);
        return new UpdateOperationResult<T> { State = UpdateFlowState.Failed, Error = error };
    }
}
