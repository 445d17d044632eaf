/*
 * Stores the allowed targets as indented JSON in one file. On read it accepts either a JSON array
 * or a single JSON object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PrivateAccess.Windows.Models;

namespace PrivateAccess.Windows.Services;

public sealed class FileTargetRepository
{
    private readonly string _path;

    public FileTargetRepository(string path) => _path = path;

    public async Task<AllowedTarget?> LoadAsync()
    {
        var targets = await LoadAllAsync();
        return targets.FirstOrDefault();
    }

    public async Task<IReadOnlyList<AllowedTarget>> LoadAllAsync()
    {
        // A missing or blank file means no targets rather than an error.
        if (!File.Exists(_path))
        {
            return Array.Empty<AllowedTarget>();
        }

        var json = await File.ReadAllTextAsync(_path);
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<AllowedTarget>();
        }

        // Example: text starting with '[' after leading whitespace is read as a list. Anything
        // else, such as a single object, is read as one target and wrapped in a one-item list, and
        // a JSON null gives an empty list.
        if (json.TrimStart().StartsWith("[", StringComparison.Ordinal))
        {
            return JsonSerializer.Deserialize<List<AllowedTarget>>(json) ?? [];
        }

        var target = JsonSerializer.Deserialize<AllowedTarget>(json);
        return target is null ? [] : [target];
    }

    public async Task SaveAsync(AllowedTarget target)
    {
        await SaveAllAsync([target]);
    }

    public async Task SaveAllAsync(IReadOnlyList<AllowedTarget> targets)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // File.Create truncates the old contents, so every save replaces the whole list, always
        // written as an array.
        await using var stream = File.Create(_path);
        await JsonSerializer.SerializeAsync(
            stream,
            targets,
            new JsonSerializerOptions
            {
                WriteIndented = true
            });
    }
}
