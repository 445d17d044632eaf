/*
 * Persists whether protection should be on as a small JSON file, together with the time of the
 * last change.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace PrivateAccess.Windows.Services;

public sealed class ServiceStateRepository
{
    private readonly string _path;

    public ServiceStateRepository(string path) => _path = path;

    /// <summary>
    /// Returns false when the file is missing, unreadable or malformed, or when it lacks the flag,
    /// so any read problem counts as off.
    /// </summary>
    public async Task<bool> LoadDesiredEnabledAsync()
    {
        if (!File.Exists(_path))
        {
            return false;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_path);
            // The save below writes DesiredEnabled. Case-insensitive matching also accepts other
            // casings of that name.
            var state = JsonSerializer.Deserialize<ServiceState>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return state?.DesiredEnabled ?? false;
        }
        catch
        {
            return false;
        }
    }

    public async Task SaveDesiredEnabledAsync(bool desiredEnabled)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.Serialize(
            new ServiceState(desiredEnabled, DateTimeOffset.UtcNow),
            new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_path, json);
    }

    private sealed record ServiceState(bool DesiredEnabled, DateTimeOffset UpdatedAt);
}
