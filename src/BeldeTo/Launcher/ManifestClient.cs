/*
 * Fetches release metadata over HTTP in two steps. GetChannelAsync reads a small channel record
 * that names a release and the expected SHA-256 of its manifest. GetAsync then downloads that
 * manifest, checks its hash against the channel before parsing, and validates the entries. Each
 * request carries a timestamp query and no-cache headers so that intermediaries return current
 * data. FileUri turns each validated entry into a download address.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BeldeTo.Launcher;

public sealed class ManifestClient
{
    private readonly HttpClient _http;
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    public const string ManifestUrl = "https://downloads.game.example/UO/launcher-v2.json";
    public const string ChannelUrl = "https://downloads.game.example/UO/launcher-v2-channel.json";
    public const string FileBaseUrl = "https://downloads.game.example/UO/";
    public ManifestClient(HttpClient http) => _http = http;

    public async Task<ReleaseChannel> GetChannelAsync(CancellationToken cancellationToken)
    {
        using var request = CreateRequest(ChannelUrl);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var channel = await response.Content.ReadFromJsonAsync<ReleaseChannel>(Json, cancellationToken) ?? throw new InvalidDataException("Release channel is empty.");
        // A hex SHA-256 digest is 64 characters, so any other length, or a blank release id,
        // rejects the record before any manifest is fetched.
        if (string.IsNullOrWhiteSpace(channel.ReleaseId) || channel.ManifestSha256.Length != 64) throw new InvalidDataException("Release channel metadata is invalid.");
        return channel;
    }

    public async Task<ReleaseManifest> GetAsync(ReleaseChannel channel, CancellationToken cancellationToken)
    {
        // An empty or whitespace manifest URL in the channel record falls back to the fixed
        // manifest location, ManifestUrl.
        var url = string.IsNullOrWhiteSpace(channel.ManifestUrl) ? ManifestUrl : channel.ManifestUrl;
        using var request = CreateRequest(url);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The body is buffered once, so the bytes that are hashed are exactly the bytes that are
        // parsed below.
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        var actualSha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // The comparison ignores case, so an uppercase digest in the channel still matches the
        // lowercase hex computed above.
        if (!actualSha.Equals(channel.ManifestSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Manifest integrity check failed.");
        using var document = JsonDocument.Parse(bytes);
        ReleaseManifest manifest;
        // A bare top-level array is a file list with no release fields, so it is wrapped as schema
        // 1 with the placeholder release id.
        if (document.RootElement.ValueKind == JsonValueKind.Array)
        {
            manifest = new ReleaseManifest
            {
                SchemaVersion = 1,
                ReleaseId = "compatibility",
                Files = JsonSerializer.Deserialize<List<ManifestFile>>(document.RootElement, Json) ?? []
            };
        }
        else
        {
            // A JSON null at the root deserializes to null and is rejected here.
            manifest = JsonSerializer.Deserialize<ReleaseManifest>(document.RootElement, Json) ?? throw new InvalidDataException("Manifest is empty.");
        }
        Validate(manifest);
        return manifest;
    }
    private static HttpRequestMessage CreateRequest(string url)
    {
        // For example, ".../launcher-v2.json" becomes ".../launcher-v2.json?ts=<seconds>", while a
        // URL that already has "?v=3" gets "&ts=<seconds>" appended.
        var separator = url.Contains('?') ? '&' : '?';
        return new HttpRequestMessage(HttpMethod.Get, $"{url}{separator}ts={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}")
        {
            Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true } }
        };
    }
    public static Uri FileUri(ManifestFile file)
    {
        // An absolute URL on the entry takes precedence, and a relative string here makes the Uri
        // constructor throw UriFormatException.
        if (!string.IsNullOrWhiteSpace(file.Url)) return new Uri(file.Url, UriKind.Absolute);
        // Backslashes become slashes, and because the base ends in '/', "Data\\a.mul" resolves to
        // FileBaseUrl followed by "Data/a.mul".
        return new Uri(new Uri(FileBaseUrl), file.Path.Replace('\\', '/'));
    }
    private static void Validate(ReleaseManifest manifest)
    {
        if (manifest.Files.Count == 0) throw new InvalidDataException("Manifest contains no files.");
        if (manifest.Files.Count > 250_000) throw new InvalidDataException("Manifest exceeds safety limit.");
        // Paths are compared ignoring case, so "Client.exe" and "client.exe" count as a duplicate
        // entry.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file.Size < 0 || !paths.Add(file.Path)) throw new InvalidDataException($"Invalid manifest entry: {file.Path}");
            // An entry without a digest is accepted and skips the hex checks below.
            if (string.IsNullOrEmpty(file.Sha256)) continue;
            if (file.Sha256.Length != 64 || file.Sha256.Any(b => !Uri.IsHexDigit(b))) throw new InvalidDataException($"Invalid SHA256: {file.Path}");
        }
    }
}
