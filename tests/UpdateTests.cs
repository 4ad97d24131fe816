/*
 * Tests UpdateService.DownloadAsync against a local TestServer that serves random bytes. It checks
 * the saved file, the rising progress reports ending at 1.0, and that a hash mismatch throws and
 * leaves no file behind.
 */
using System.Security.Cryptography;
using MeltaLin.Services;
using Xunit;

namespace MeltaLin.Tests;

public class UpdateTests
{
    [Fact]
    public async Task Download_checks_the_sha256_and_reports_progress_up_to_one()
    {
        var installer = RandomNumberGenerator.GetBytes(300_000);
        using var server = new TestServer(_ => (200, installer));
        // A fresh version string gives each run its own update folder, which the finally block
        // removes.
        var version = "0.0.0-" + Guid.NewGuid().ToString("N");
        var manifest = new UpdateManifest { Version = version, DownloadUrl = server.BaseUrl + "/MeltaLinSetup.exe", Sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant() };
        var progress = new Recorder();
        var service = new UpdateService();

        try
        {
            var path = await service.DownloadAsync(manifest, progress);

            Assert.Equal(installer, File.ReadAllBytes(path));
            Assert.Equal(1.0, progress.Values[^1]);
            // Equal to its sorted copy means the reports never go down.
            Assert.Equal(progress.Values.Order(), progress.Values);
            Assert.All(progress.Values, x => Assert.InRange(x, 0.0, 1.0));

            // Reusing the manifest with a different hash makes the same path's download fail
            // verification.
            manifest.Sha256 = new string('0', 64);
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAsync(manifest));
            Assert.False(File.Exists(path));
        }
        finally
        {
            Directory.Delete(Path.Combine(Path.GetTempPath(), "MeltaLin", "updates", version), true);
        }
    }

    /// <summary>
    /// Records each report at once (Progress&lt;T&gt; would post them later).
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = new();
        public void Report(double value) => Values.Add(value);
    }
}
