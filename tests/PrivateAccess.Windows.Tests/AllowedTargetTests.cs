/*
 * Checks how allowed targets are parsed, saved and reloaded. Each test uses a coordinator from
 * TestServices over its own temporary folder, which Dispose deletes.
 */
using System.Text.Json;
using PrivateAccess.Windows.Models;

namespace PrivateAccess.Windows.Tests;

public sealed class AllowedTargetTests : IDisposable
{
    private readonly TestServices _services = new();

    public void Dispose() => _services.Dispose();

    [Fact]
    public async Task SavedTargetsAreReadBackDistinctAndComplete()
    {
        var (coordinator, _) = _services.CreateServices();
        // The input holds a duplicate that differs only in scheme and host case, plus a blank
        // line, so deduplication and skipping are both exercised.
        await coordinator.SaveTargetAsync(string.Join(
            Environment.NewLine,
            "http://127.0.0.1:8080/a",
            "https://example.com/docs?page=1",
            "HTTPS://EXAMPLE.COM/docs?page=1",
            "",
            "http://example.org"));

        // A second coordinator over the same files sees only what was written to disk, not what
        // the first one holds in memory.
        var (reloaded, _) = _services.CreateServices();
        var targets = await reloaded.LoadTargetsAsync();

        Assert.Equal(
            [
                new AllowedTarget("http://127.0.0.1:8080/a", "http", "127.0.0.1", 8080, "/a", true),
                new AllowedTarget("https://example.com/docs?page=1", "https", "example.com", 443, "/docs?page=1", false),
                new AllowedTarget("http://example.org", "http", "example.org", 80, "/", false)
            ],
            targets);
    }

    [Theory]
    [InlineData(" \n ", "At least one allowed target is required.")]
    [InlineData("example.com/page", "Enter a valid absolute URL.")]
    [InlineData("ftp://example.com/file", "Only http and https are supported.")]
    public async Task InvalidTargetsAreRefused(string input, string message)
    {
        var (coordinator, _) = _services.CreateServices();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.SaveTargetAsync(input));

        Assert.Equal(message, error.Message);
        // A refused save must leave no target file behind.
        Assert.False(File.Exists(_services.Paths.TargetFilePath));
    }

    [Fact]
    public async Task TargetFileWithOneObjectLoadsAsOneTarget()
    {
        var target = new AllowedTarget("https://example.com/", "https", "example.com", 443, "/", false);
        // The file holds a single JSON object, not an array, and must still load as a one-element
        // list.
        await File.WriteAllTextAsync(_services.Paths.TargetFilePath, JsonSerializer.Serialize(target));
        var (coordinator, _) = _services.CreateServices();

        Assert.Equal([target], await coordinator.LoadTargetsAsync());
    }
}
