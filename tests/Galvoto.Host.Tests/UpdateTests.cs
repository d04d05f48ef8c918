/*
 * Exercises the update path with no network. UpdateCheckClient reads a canned release envelope
 * from an in-process handler. The archive extractor takes one Revit year's CommandPack folder out
 * of a zip. Checked from an installed 1.4.0, a newer release with the same major is offered, the
 * same or an older version gives null, and any other major throws whether it is higher or lower.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Revit.Host.Update;
using Xunit;

namespace Galvoto.Host.Tests;

public class UpdateTests
{
    [Theory]
    [InlineData("1.5.0", "1.5.0")]
    [InlineData("1.4.0", null)]
    [InlineData("1.3.9", null)]
    [InlineData("2.0.0", "refused")]
    [InlineData("0.9.0", "refused")]
    public async Task Release_check_offers_only_a_newer_release_of_the_same_major(string backendVersion, string? expected)
    {
        // The checksum is 64 characters long, the length of a hex SHA-256 digest, so the version
        // is the only thing that differs between cases.
        var json = "{\"success\":true,\"data\":{\"version\":\"" + backendVersion + "\",\"sha256Checksum\":\"" +
            new string('a', 64) + "\",\"downloadUrl\":\"/packs/galvoto.zip\",\"releaseNotes\":null}}";
        using var http = new HttpClient(new JsonHandler(json)) { BaseAddress = new Uri("http://127.0.0.1:5000/") };
        var client = new UpdateCheckClient(http);

        if (expected == "refused")
        {
            var ex = await Assert.ThrowsAsync<UpdateCheckException>(() => client.CheckForUpdateAsync("1.4.0"));
            Assert.Contains("requires an installer update", ex.Message);
            return;
        }

        var update = await client.CheckForUpdateAsync("1.4.0");
        Assert.Equal(expected, update?.Version);
    }

    [Fact]
    public void Extraction_takes_only_the_installed_revit_folders_command_pack()
    {
        var root = TestPack.NewDirectory();
        var source = Path.Combine(root, "source");
        Directory.CreateDirectory(source);
        var files = new[] { "Galvoto.Revit.dll", "Galvoto.Client.dll", "Galvoto.Compute.dll" };
        TestPack.Write(source, "1.5.0", "1.5.0", files);
        var zipPath = Path.Combine(root, "pack.zip");
        // Both year folders get the full pack, and an extra entry under R2024/Installer checks
        // that only the CommandPack subfolder is taken.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.GetFiles(source))
            {
                zip.CreateEntryFromFile(file, "R2024/CommandPack/" + Path.GetFileName(file));
                zip.CreateEntryFromFile(file, "R2025/CommandPack/" + Path.GetFileName(file));
            }
            zip.CreateEntryFromFile(Path.Combine(source, "version.json"), "R2024/Installer/setup.json");
        }
        var pending = Path.Combine(root, "pending");
        Directory.CreateDirectory(pending);

        CommandPackArchiveExtractor.ExtractRevitVersion(zipPath, "R2024", pending);

        // The pending folder, searched at any depth, must hold exactly the three DLLs plus the
        // manifest and version.json, so neither setup.json nor anything from R2025 may appear.
        Assert.Equal(
            files.Concat(new[] { "commands-manifest.json", "version.json" }).OrderBy(f => f),
            Directory.GetFiles(pending, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(f => f));
        // An archive with no folder for the requested year is refused with UpdateException.
        Assert.Throws<UpdateException>(() =>
            CommandPackArchiveExtractor.ExtractRevitVersion(zipPath, "R2023", Path.Combine(root, "other")));
    }

    /// <summary>
    /// Answers every request with 200 and the same body, whatever the method or URL.
    /// </summary>
    private sealed class JsonHandler : HttpMessageHandler
    {
        private readonly string _json;
        public JsonHandler(string json) => _json = json;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_json) });
    }
}
