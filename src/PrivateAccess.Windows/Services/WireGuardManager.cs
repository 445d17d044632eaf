/*
 * Sets up a Windows WireGuard tunnel for this device and takes it down again. It finds
 * wireguard.exe and wg.exe, or downloads and silently installs the WireGuard MSI. It then
 * provisions the device and installs the tunnel service from the config it wrote. Provisioning
 * works in four steps. It reuses or creates a private key with wg.exe and derives the public key.
 * It posts that public key to the provisioning server with a bearer token. It then writes the
 * config file and a JSON state file. All external commands go through one shared
 * ShellCommandRunner, and their exit code and output are written to the FileLogger.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrivateAccess.Windows.Services;

public sealed class WireGuardManager
{
    /// <summary>
    /// The architecture-specific MSI file name is appended to this base to form the download URL.
    /// </summary>
    private const string WireGuardMsiBaseUrl = "https://download.wireguard.com/windows-client/";
    /// <summary>
    /// Read on every access, so the environment variable can override the default without a
    /// restart.
    /// </summary>
    private static string ProvisioningUrl => Environment.GetEnvironmentVariable("PRIVATE_ACCESS_PROVISIONING_URL") ?? "http://203.0.113.10:8088/provision";
    /// <summary>
    /// Sent as the Bearer value of the Authorization header in ProvisionAsync.
    /// </summary>
    private const string ProvisioningToken = "PROVISIONING_TOKEN_PLACEHOLDER";

    private readonly AppPaths _paths;
    private readonly FileLogger _logger;
    private readonly ShellCommandRunner _runner = new();

    public WireGuardManager(AppPaths paths, FileLogger logger)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// The order matters. Provisioning needs wg.exe, so the client is ensured first. Any existing
    /// tunnel is then removed, so the service is reinstalled from the config file as it now stands.
    /// </summary>
    public async Task StartAsync()
    {
        var wireGuardExecutablePath = await EnsureWireGuardAvailableAsync();
        await EnsureProvisionedAsync();
        _logger.Info("Starting WireGuard tunnel");
        await UninstallTunnelIfPresentAsync(wireGuardExecutablePath);
        var result = await _runner.RunWithOutputAsync(
            wireGuardExecutablePath,
            $"/installtunnelservice \"{_paths.WireGuardConfigPath}\"");
        LogCommandOutput("WireGuard install tunnel", result);
        // A non-zero exit is still treated as success when its message says the tunnel is already
        // running. That message is read from stderr, or from stdout when stderr is blank.
        if (result.ExitCode != 0)
        {
            var details = string.IsNullOrWhiteSpace(result.StandardError) ? result.StandardOutput : result.StandardError;
            if (details.Contains("Tunnel already installed and running", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Info("WireGuard tunnel is already running");
                return;
            }

            throw new InvalidOperationException($"WireGuard tunnel install failed with exit code {result.ExitCode}. {details}".Trim());
        }
    }

    /// <summary>
    /// Never installs WireGuard. The tunnel name is the config file name without its extension; for
    /// example, C:\state\tunnel.conf gives "tunnel". The uninstall exit code is not checked.
    /// </summary>
    public async Task StopAsync()
    {
        var wireGuardExecutablePath = ResolveWireGuardExecutablePath();
        if (wireGuardExecutablePath is null)
        {
            _logger.Info("WireGuard executable is not available; nothing to stop");
            return;
        }

        _logger.Info("Stopping WireGuard tunnel");
        await _runner.RunAsync(
            wireGuardExecutablePath,
            $"/uninstalltunnelservice \"{Path.GetFileNameWithoutExtension(_paths.WireGuardConfigPath)}\"");
    }

    /// <summary>
    /// Provisions first if needed, then parses only the first "Endpoint =" line. For example,
    /// "Endpoint = vpn.example.org:51820" gives ("vpn.example.org", 51820). The value is split at
    /// its first colon, and a port that is missing or not numeric throws.
    /// </summary>
    public async Task<(string Host, int Port)> GetEndpointAsync()
    {
        await EnsureProvisionedAsync();
        var lines = await File.ReadAllLinesAsync(_paths.WireGuardConfigPath);
        var endpointLine = lines.FirstOrDefault(line => line.TrimStart().StartsWith("Endpoint =", StringComparison.OrdinalIgnoreCase))
                           ?? throw new InvalidOperationException("WireGuard config is missing an Endpoint entry.");
        var value = endpointLine.Split('=', 2)[1].Trim();
        var pieces = value.Split(':', 2);
        if (pieces.Length != 2 || !int.TryParse(pieces[1], out var port))
        {
            throw new InvalidOperationException("WireGuard Endpoint must be in host:port format.");
        }

        return (pieces[0], port);
    }

    public async Task EnsureConfigMaterializedAsync()
    {
        await EnsureProvisionedAsync();
    }

    /// <summary>
    /// Provisioning is skipped only when the state file exists and the config file exists without
    /// any "REPLACE_WITH_" marker. Otherwise the device is provisioned again, which contacts the
    /// server each time.
    /// </summary>
    public async Task EnsureProvisionedAsync()
    {
        var alreadyProvisioned = File.Exists(_paths.ProvisioningStatePath)
            && File.Exists(_paths.WireGuardConfigPath)
            && !await ContainsPlaceholderAsync(_paths.WireGuardConfigPath);
        if (alreadyProvisioned)
        {
            return;
        }

        Directory.CreateDirectory(_paths.StateDirectory);
        var wgExecutablePath = await EnsureWgAvailableAsync();
        _logger.Info($"Using wg executable: {wgExecutablePath}");
        // A valid private key already present in the config is kept, so reprovisioning keeps the
        // same device identity.
        var privateKey = await GetOrCreatePrivateKeyAsync(wgExecutablePath);
        ValidateWireGuardKey(privateKey, "private");
        var publicKey = await GetPublicKeyAsync(wgExecutablePath, privateKey);
        // If the derived public key is malformed, one fresh key pair is generated. A second
        // failure throws through ValidateWireGuardKey.
        if (!IsWireGuardKey(publicKey))
        {
            _logger.Error($"Generated public key was invalid or empty. Regenerating device key. Value='{publicKey}'");
            privateKey = await GeneratePrivateKeyAsync(wgExecutablePath);
            publicKey = await GetPublicKeyAsync(wgExecutablePath, privateKey);
            ValidateWireGuardKey(publicKey, "public");
        }

        _logger.Info($"Generated device WireGuard public key: {publicKey}");
        var response = await ProvisionAsync(publicKey);
        var config = $$"""
        [Interface]
        PrivateKey = {{privateKey}}
        Address = {{response.Address}}
        DNS = {{response.Dns}}

        [Peer]
        PublicKey = {{response.ServerPublicKey}}
        AllowedIPs = 0.0.0.0/0
        Endpoint = {{response.Endpoint}}
        PersistentKeepalive = 25
        """;

        // The config is written before the state file, and the state file marks completion. If the
        // state write fails, the next call provisions again and reuses the private key from this
        // config.
        await File.WriteAllTextAsync(_paths.WireGuardConfigPath, config);
        await File.WriteAllTextAsync(
            _paths.ProvisioningStatePath,
            JsonSerializer.Serialize(new ProvisioningState(publicKey, response.Address, response.Endpoint), new JsonSerializerOptions { WriteIndented = true }));
        _logger.Info($"Provisioned this device with VPN address {response.Address}");
    }

    private static async Task<bool> ContainsPlaceholderAsync(string path)
    {
        var content = await File.ReadAllTextAsync(path);
        // The marker check ignores case, so "replace_with_" also counts as unfilled.
        return content.Contains("REPLACE_WITH_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When no executable is found, the MSI is downloaded into the state directory. An MSI already
    /// there is reused without a new download. After msiexec succeeds, the candidate paths are
    /// searched again.
    /// </summary>
    private async Task<string> EnsureWireGuardAvailableAsync()
    {
        var existingPath = ResolveWireGuardExecutablePath();
        if (existingPath is not null)
        {
            return existingPath;
        }

        _logger.Info("WireGuard is not installed; downloading official WireGuard MSI");
        Directory.CreateDirectory(_paths.StateDirectory);
        var msiPath = Path.Combine(_paths.StateDirectory, GetWireGuardMsiFileName());
        if (!File.Exists(msiPath))
        {
            using var httpClient = new HttpClient();
            await using var download = await httpClient.GetStreamAsync($"{WireGuardMsiBaseUrl}{GetWireGuardMsiFileName()}");
            await using var file = File.Create(msiPath);
            await download.CopyToAsync(file);
        }

        _logger.Info("Installing WireGuard silently");
        // /qn runs the installer with no user interface, and /norestart stops it from rebooting
        // the machine.
        var exitCode = await _runner.RunAsync("msiexec.exe", $"/i \"{msiPath}\" DO_NOT_LAUNCH=1 /qn /norestart");
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"WireGuard install failed with exit code {exitCode}.");
        }

        return ResolveWireGuardExecutablePath()
               ?? throw new InvalidOperationException("WireGuard install completed, but wireguard.exe was not found.");
    }

    private async Task<string> EnsureWgAvailableAsync()
    {
        // This may trigger the MSI install. wg.exe is then searched for separately, because the
        // install is only confirmed through wireguard.exe.
        await EnsureWireGuardAvailableAsync();
        return ResolveWgExecutablePath()
               ?? throw new InvalidOperationException("WireGuard installed, but wg.exe was not found.");
    }

    /// <summary>
    /// Returns the first candidate that exists on disk, or null when none does.
    /// </summary>
    private string? ResolveWireGuardExecutablePath()
        => GetCandidateWireGuardExecutablePaths().FirstOrDefault(File.Exists);

    private string? ResolveWgExecutablePath()
        => GetCandidateWgExecutablePaths().FirstOrDefault(File.Exists);

    /// <summary>
    /// Search order: the configured path, then the application directory, then Program Files, then
    /// Program Files (x86).
    /// </summary>
    private IEnumerable<string> GetCandidateWireGuardExecutablePaths()
    {
        yield return _paths.WireGuardExecutablePath;
        yield return Path.Combine(AppContext.BaseDirectory, "wireguard.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WireGuard", "wireguard.exe");
    }

    private IEnumerable<string> GetCandidateWgExecutablePaths()
    {
        yield return _paths.WgExecutablePath;
        yield return Path.Combine(AppContext.BaseDirectory, "wg.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wg.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WireGuard", "wg.exe");
    }

    /// <summary>
    /// The MSI is chosen from the process architecture. Any architecture other than X64, Arm64 or
    /// X86 falls back to the amd64 package.
    /// </summary>
    private static string GetWireGuardMsiFileName()
    {
        return RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "wireguard-amd64-0.5.3.msi",
            Architecture.Arm64 => "wireguard-arm64-0.5.3.msi",
            Architecture.X86 => "wireguard-x86-0.5.3.msi",
            _ => "wireguard-amd64-0.5.3.msi"
        };
    }

    /// <summary>
    /// The exit code and output are only logged. A failure, such as having no tunnel to remove,
    /// does not stop StartAsync.
    /// </summary>
    private async Task UninstallTunnelIfPresentAsync(string wireGuardExecutablePath)
    {
        var tunnelName = Path.GetFileNameWithoutExtension(_paths.WireGuardConfigPath);
        var result = await _runner.RunWithOutputAsync(
            wireGuardExecutablePath,
            $"/uninstalltunnelservice \"{tunnelName}\"");
        LogCommandOutput("WireGuard uninstall existing tunnel", result);
    }

    /// <summary>
    /// Whitespace-only streams are skipped, and stderr is logged at error level even when the exit
    /// code is 0.
    /// </summary>
    private void LogCommandOutput(string operation, ShellCommandResult result)
    {
        _logger.Info($"{operation} exited with code {result.ExitCode}");
        if (!string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            _logger.Info($"{operation} stdout: {result.StandardOutput.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(result.StandardError))
        {
            _logger.Error($"{operation} stderr: {result.StandardError.Trim()}");
        }
    }

    /// <summary>
    /// A key from the config is kept only if it is present, free of the "REPLACE_WITH_" marker and
    /// shaped like a WireGuard key. Anything else leads to a fresh genkey.
    /// </summary>
    private async Task<string> GetOrCreatePrivateKeyAsync(string wgExecutablePath)
    {
        if (File.Exists(_paths.WireGuardConfigPath))
        {
            var existingPrivateKey = (await File.ReadAllLinesAsync(_paths.WireGuardConfigPath))
                .FirstOrDefault(line => line.TrimStart().StartsWith("PrivateKey =", StringComparison.OrdinalIgnoreCase))
                ?.Split('=', 2)[1].Trim();
            if (!string.IsNullOrWhiteSpace(existingPrivateKey)
                && !existingPrivateKey.Contains("REPLACE_WITH_", StringComparison.OrdinalIgnoreCase)
                && IsWireGuardKey(existingPrivateKey))
            {
                return existingPrivateKey;
            }
        }

        return await GeneratePrivateKeyAsync(wgExecutablePath);
    }

    /// <summary>
    /// Runs "wg genkey". A non-zero exit or blank stdout throws with all of the output included,
    /// and the trimmed key must pass the format check.
    /// </summary>
    private async Task<string> GeneratePrivateKeyAsync(string wgExecutablePath)
    {
        var result = await _runner.RunWithOutputAsync(wgExecutablePath, "genkey");
        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            throw new InvalidOperationException(
                $"Unable to generate WireGuard private key. Exit={result.ExitCode}; StdOut={result.StandardOutput}; StdErr={result.StandardError}");
        }

        var privateKey = result.StandardOutput.Trim();
        ValidateWireGuardKey(privateKey, "private");
        return privateKey;
    }

    private async Task<string> GetPublicKeyAsync(string wgExecutablePath, string privateKey)
    {
        // "wg pubkey" reads the private key from stdin, so the key is piped in with a trailing
        // newline rather than passed as an argument.
        var result = await _runner.RunWithInputAsync(wgExecutablePath, "pubkey", privateKey + "\n");
        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            throw new InvalidOperationException(
                $"Unable to generate WireGuard public key. Exit={result.ExitCode}; StdOut={result.StandardOutput}; StdErr={result.StandardError}");
        }

        var publicKey = result.StandardOutput.Trim();
        // Only the key length is logged here; EnsureProvisionedAsync validates and logs the key
        // itself.
        _logger.Info($"wg pubkey exited with code {result.ExitCode}; output length {publicKey.Length}");
        return publicKey;
    }

    private static void ValidateWireGuardKey(string key, string keyKind)
    {
        if (!IsWireGuardKey(key))
        {
            throw new InvalidOperationException($"Generated WireGuard {keyKind} key has invalid format.");
        }
    }

    /// <summary>
    /// A WireGuard key is 32 bytes in Base64, which is 44 characters: 43 data characters and one
    /// "=" pad. Surrounding whitespace is trimmed before matching.
    /// </summary>
    private static bool IsWireGuardKey(string key)
        => !string.IsNullOrWhiteSpace(key) && WireGuardKeyPattern.IsMatch(key.Trim());

    /// <summary>
    /// Posts {"public_key", "device_name"} as JSON, using the machine name as the device name. A
    /// non-success status throws with the numeric code and the response body. The reply is matched
    /// to ProvisioningResponse ignoring case, and a JSON null body throws.
    /// </summary>
    private async Task<ProvisioningResponse> ProvisionAsync(string publicKey)
    {
        using var httpClient = new HttpClient();
        var payload = JsonSerializer.Serialize(new
        {
            public_key = publicKey,
            device_name = Environment.MachineName
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, ProvisioningUrl)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ProvisioningToken);

        using var response = await httpClient.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Provisioning failed: {(int)response.StatusCode} {body}");
        }

        return JsonSerializer.Deserialize<ProvisioningResponse>(
                   body,
                   new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new InvalidOperationException("Provisioning server returned an empty response.");
    }

    /// <summary>
    /// Compiled once and shared by every instance; IsWireGuardKey uses it for both private and
    /// public keys.
    /// </summary>
    private static readonly Regex WireGuardKeyPattern = new("^[A-Za-z0-9+/]{43}=$", RegexOptions.Compiled);

    private sealed record ProvisioningResponse(string Address, string ServerPublicKey, string Endpoint, string Dns, bool Created);

    /// <summary>
    /// Serialized with indentation into the state file. EnsureProvisionedAsync only checks whether
    /// that file exists and does not read its contents.
    /// </summary>
    private sealed record ProvisioningState(string PublicKey, string Address, string Endpoint);
}
