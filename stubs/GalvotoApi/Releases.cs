// Stand-in for the Galvoto backend: the command-pack releases. The latest release is the highest-versioned pack zip
// in the folder given on the command line; its version is read from the zip's R20xx/CommandPack/version.json and
// its SHA-256 is computed from the file. The download serves the zip's bytes.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace GalvotoApi;

/// <summary>
/// Latest considers only the zips whose version.json holds a dot-separated version of non-negative
/// integers and picks the highest by comparing part by part, with missing parts counted as zero, so
/// 1.2 ties with 1.2.0. It hashes that file and links it under the download route. Download serves
/// a file only by its bare name from the same folder.
/// </summary>
internal sealed class Releases
{
    private const string DownloadPath = "api/v1/releases/galvoto-revit/download/";
    private readonly string? _directory;

    public Releases(string? directory) => _directory = directory;

    public void Register(Router router)
    {
        router.Add("GET", "api/v1/releases/galvoto-revit/latest", Latest);
        router.Add("GET", DownloadPath + "{file}", Download);
    }

    private Reply Latest(Request request)
    {
        Accounts.Current.RequireUser(request);
        var latest = Packs().OrderByDescending(p => p.Parts, PartsComparer.Instance).FirstOrDefault();
        if (latest.Path == null)
            throw new ApiError(404, "RELEASE_NOT_FOUND", "No command-pack release has been published.");

        using var sha = SHA256.Create();
        using var stream = File.OpenRead(latest.Path);
        var checksum = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        return Reply.Ok(new JsonObject
        {
            ["version"] = latest.Version,
            ["sha256Checksum"] = checksum,
            ["downloadUrl"] = request.Root + DownloadPath + Uri.EscapeDataString(Path.GetFileName(latest.Path)),
            ["releaseNotes"] = null,
        });
    }

    private Reply Download(Request request)
    {
        Accounts.Current.RequireUser(request);
        var name = request.Captures[0];
        var path = _directory == null || name != Path.GetFileName(name) ? null : Path.Combine(_directory, name);
        if (path == null || !File.Exists(path))
            throw new ApiError(404, "RELEASE_NOT_FOUND", $"No release file '{name}'.");
        return new Reply { Bytes = File.ReadAllBytes(path), ContentType = "application/zip" };
    }

    private IEnumerable<(string Path, string Version, int[] Parts)> Packs()
    {
        if (_directory == null || !Directory.Exists(_directory))
            yield break;
        foreach (var path in Directory.GetFiles(_directory, "*.zip"))
        {
            var version = ReadVersion(path);
            var parts = version?.Split('.').Select(p => int.TryParse(p, out var n) && n >= 0 ? n : -1).ToArray();
            if (parts == null || parts.Length == 0 || parts.Contains(-1))
            {
                Console.WriteLine($"  skipping {path}: no plain numeric version in R20xx/CommandPack/version.json");
                continue;
            }

            yield return (path, version!, parts);
        }
    }

    private static string? ReadVersion(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            var entry = archive.Entries.FirstOrDefault(e =>
            {
                var parts = e.FullName.Replace('\\', '/').Split('/');
                return parts.Length == 3
                       && parts[0].StartsWith("R20", StringComparison.OrdinalIgnoreCase)
                       && parts[1].Equals("CommandPack", StringComparison.OrdinalIgnoreCase)
                       && parts[2].Equals("version.json", StringComparison.OrdinalIgnoreCase);
            });
            if (entry == null)
                return null;
            using var reader = new StreamReader(entry.Open());
            return (string?)JsonNode.Parse(reader.ReadToEnd(), new JsonNodeOptions { PropertyNameCaseInsensitive = true })?["version"];
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private sealed class PartsComparer : IComparer<int[]>
    {
        public static readonly PartsComparer Instance = new();

        public int Compare(int[]? x, int[]? y)
        {
            for (var i = 0; i < Math.Max(x!.Length, y!.Length); i++)
            {
                var difference = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
                if (difference != 0)
                    return difference;
            }

            return 0;
        }
    }
}
