/*
 * Checks a JSON manifest at a fixed URL for a newer desktop version, downloads the installer it
 * names, verifies its SHA-256 when one is given, and launches it. CheckAsync fetches with a
 * cache-busting query, reads each field under several accepted names, and compares the remote
 * version with the running assembly's; every error becomes an UpdateCheckResult with Success
 * false. DownloadAsync takes the manifest from that result, and InstallAndRestart takes the file
 * path it returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace MeltaLin.Services;

/// <summary>
/// Filled by ParseManifest; an empty string means the field was absent.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// Error is set only on failure, and Manifest only on success.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool Success { get; init; }
    public bool UpdateAvailable { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string Error { get; init; } = string.Empty;
    public UpdateManifest? Manifest { get; init; }
}

public sealed class UpdateService
{
    public const string ManifestUrl = "https://updates.example/desktop-version.json";

    private readonly HttpClient _http;

    public UpdateService()
    {
        // When the 20-second timeout expires, HttpClient throws TaskCanceledException, which
        // CheckAsync reports as a timeout.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MeltaLin/1.0 (+https://updates.example/)");
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
    }

    /// <summary>
    /// Prefers the informational version with any '+' build metadata cut off, e.g. "2.3.1+abc"
    /// gives "2.3.1"; otherwise uses the first three parts of the assembly version, and "1.0.0" if
    /// there is none.
    /// </summary>
    public string CurrentVersion
    {
        get
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                var plus = informational.IndexOf('+');
                return plus >= 0 ? informational[..plus] : informational;
            }

            return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }

    public async Task<UpdateCheckResult> CheckAsync()
    {
        try
        {
            // Adds t=<unix seconds> so caches see a new URL each second; '&' is used when the URL
            // already has a query.
            var separator = ManifestUrl.Contains('?') ? "&" : "?";
            var cacheBust = $"{ManifestUrl}{separator}t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            using var request = new HttpRequestMessage(HttpMethod.Get, cacheBust);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };

            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return Failure($"Servidor respondeu HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).");
            }

            var json = await response.Content.ReadAsStringAsync();
            // Strips a leading byte order mark character and whitespace before parsing.
            json = json.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            // Malformed JSON throws JsonException, caught below; a root that is not an object
            // gives null.
            var manifest = ParseManifest(json);
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                return Failure("desktop-version.json foi lido, mas o campo version nao foi encontrado.");
            }
            if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                return Failure("desktop-version.json foi lido, mas o campo downloadUrl nao foi encontrado.");
            }

            // An unparsable local version counts as older, so any valid remote version is offered.
            // Example: local 1.2.0 and remote "v1.3.0-beta" parse to 1.2.0 and 1.3.0, so
            // UpdateAvailable is true.
            var current = ParseVersion(CurrentVersion);
            var remote = ParseVersion(manifest.Version);
            if (remote is null)
            {
                return Failure($"Versao remota invalida: {manifest.Version}");
            }

            return new UpdateCheckResult
            {
                Success = true,
                CurrentVersion = CurrentVersion,
                Manifest = manifest,
                UpdateAvailable = current is null || remote.CompareTo(current) > 0
            };
        }
        catch (HttpRequestException ex)
        {
            return Failure($"Falha HTTP: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            return Failure("Tempo limite ao consultar o servidor de atualizacao.");
        }
        catch (JsonException ex)
        {
            return Failure($"JSON invalido: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Any other exception is reported by its message alone.
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// Reports the share of the body read so far, from 0 to 1, when the server sends its length.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress = null)
    {
        // Unlike CheckAsync, errors here propagate as exceptions: a missing URL, a failing HTTP
        // status, I/O errors and a hash mismatch.
        if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            throw new InvalidOperationException("downloadUrl nao informado.");
        }

        // The file name comes from the URL path; a path ending in '/' gives an empty name and
        // falls back to MeltaLinSetup.exe.
        var uri = new Uri(manifest.DownloadUrl);
        var fileName = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = "MeltaLinSetup.exe";
        }

        // Each version gets its own temp folder, so downloading the same version again overwrites
        // the earlier file.
        var folder = Path.Combine(Path.GetTempPath(), "MeltaLin", "updates", manifest.Version);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // ResponseHeadersRead returns once the headers arrive, so the body can be streamed in
        // chunks with progress.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length, total is 0 and no progress is reported.
        var total = response.Content.Headers.ContentLength ?? 0;
        // The whole body is held in memory, then written once and hashed from the same bytes.
        using var buffer = new MemoryStream();
        await using (var body = await response.Content.ReadAsStreamAsync())
        {
            var chunk = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(chunk)) > 0)
            {
                buffer.Write(chunk, 0, read);
                // Example: after three 81 920-byte chunks (245 760 bytes) of a 1 000 000-byte
                // body, reports 0.24576.
                if (total > 0) progress?.Report((double)buffer.Length / total);
            }
        }

        var bytes = buffer.ToArray();
        await File.WriteAllBytesAsync(path, bytes);

        // The comparison ignores case and surrounding whitespace in the manifest value; on a
        // mismatch the written file is deleted before throwing.
        if (!string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            var actual = Convert.ToHexString(SHA256.HashData(bytes));
            if (!actual.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(path); } catch { }
                throw new InvalidOperationException("SHA256 da atualizacao nao confere.");
            }
        }

        return path;
    }

    /// <summary>
    /// Returns false only when the file is missing; if the process cannot start, Process.Start
    /// throws. An .msi runs through msiexec, with /passive and /norestart when silent; any other
    /// file runs directly, with its own silent switches when silent.
    /// </summary>
    public static bool LaunchInstaller(string path, bool silent = true)
    {
        if (!File.Exists(path)) return false;

        ProcessStartInfo startInfo;
        if (Path.GetExtension(path).Equals(".msi", StringComparison.OrdinalIgnoreCase))
        {
            startInfo = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = silent ? $"/i \"{path}\" /passive /norestart" : $"/i \"{path}\"",
                UseShellExecute = true
            };
        }
        else
        {
            // Runs from the installer's own folder, or the current directory if that cannot be
            // determined.
            startInfo = new ProcessStartInfo
            {
                FileName = path,
                Arguments = silent ? "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS" : string.Empty,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path) ?? Environment.CurrentDirectory
            };
        }

        Process.Start(startInfo);
        return true;
    }

    /// <summary>
    /// Starts the downloaded installer silently and shuts the app down so it can be replaced.
    /// </summary>
    public void InstallAndRestart(string path)
    {
        if (!LaunchInstaller(path, true))
        {
            throw new InvalidOperationException("Nao foi possivel iniciar o instalador da atualizacao.");
        }

        // Shutdown comes only after the installer has started; with no WPF application running,
        // nothing is shut down.
        System.Windows.Application.Current?.Shutdown();
    }

    /// <summary>
    /// Each field is matched under any of its listed names, ignoring case, so manifests with
    /// alternative keys still parse.
    /// </summary>
    private static UpdateManifest? ParseManifest(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new UpdateManifest
        {
            Version = GetString(root, "version", "Version", "versao", "versaoRemota"),
            DownloadUrl = GetString(root, "downloadUrl", "DownloadUrl", "download_url", "url"),
            Notes = GetString(root, "notes", "Notes", "notas"),
            Mandatory = GetBool(root, "mandatory", "Mandatory", "obrigatorio"),
            Sha256 = GetString(root, "sha256", "Sha256", "SHA256")
        };
    }

    /// <summary>
    /// Returns the first property, in document order, whose name matches any candidate; a value
    /// that is not a string comes back as its JSON text, e.g. a version written as the number 2.1
    /// gives "2.1". With no match, returns an empty string.
    /// </summary>
    private static string GetString(JsonElement root, params string[] names)
    {
        foreach (var property in root.EnumerateObject())
        {
            foreach (var name in names)
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() ?? string.Empty
                        : property.Value.ToString();
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A matching property that is neither a JSON boolean nor a string that parses as one is
    /// skipped and the search goes on; e.g. "true" as a string gives true, while 1 gives false
    /// unless a later key matches.
    /// </summary>
    private static bool GetBool(JsonElement root, params string[] names)
    {
        foreach (var property in root.EnumerateObject())
        {
            foreach (var name in names)
            {
                if (!property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (property.Value.ValueKind == JsonValueKind.True) return true;
                if (property.Value.ValueKind == JsonValueKind.False) return false;
                if (property.Value.ValueKind == JsonValueKind.String && bool.TryParse(property.Value.GetString(), out var parsed))
                {
                    return parsed;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Every failure carries the current version, so callers can still display it.
    /// </summary>
    private UpdateCheckResult Failure(string error) => new()
    {
        Success = false,
        CurrentVersion = CurrentVersion,
        Error = error
    };

    /// <summary>
    /// Example: " v2.4.0-beta+7 " trims to "2.4.0-beta+7", is cut at '-' to "2.4.0" and parses;
    /// anything Version rejects, such as "2", gives null.
    /// </summary>
    private static Version? ParseVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var cleaned = value.Trim().TrimStart('v', 'V');
        var dash = cleaned.IndexOf('-');
        if (dash >= 0) cleaned = cleaned[..dash];
        var plus = cleaned.IndexOf('+');
        if (plus >= 0) cleaned = cleaned[..plus];
        return Version.TryParse(cleaned, out var parsed) ? parsed : null;
    }
}
