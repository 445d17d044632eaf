/*
 * Builds the real service graph over a temporary folder, with the WireGuard executable paths
 * pointing into the stubs directory. Each CreateServices call returns new instances over the same
 * files, so a second call behaves like a restart that sees only saved state.
 */
using PrivateAccess.Windows.Services;

namespace PrivateAccess.Windows.Tests;

/// <summary>
/// Wires an ApplicationCoordinator as Bootstrapper.CreateServices does, over files in a fresh temporary folder.
/// </summary>
public sealed class TestServices : IDisposable
{
    /// <summary>
    /// This is resolved once per process, before the type is first used.
    /// </summary>
    public static readonly string StubsDirectory = FindStubsDirectory();

    public TestServices()
    {
        // The "bcpa-test-" prefix gives each instance its own uniquely named folder.
        var directory = Directory.CreateTempSubdirectory("bcpa-test-").FullName;
        Paths = new AppPaths(
            directory,
            Path.Combine(directory, "app.log"),
            Path.Combine(directory, "allowed-target.json"),
            Path.Combine(directory, "service-state.json"),
            Path.Combine(directory, "provisioning-state.json"),
            Path.Combine(directory, "wg-client.conf"),
            Path.Combine(StubsDirectory, "wireguard.exe"),
            Path.Combine(StubsDirectory, "wg.exe"));
    }

    public AppPaths Paths { get; }

    public (ApplicationCoordinator Coordinator, FileLogger Logger) CreateServices()
    {
        var logger = new FileLogger(Paths.LogFilePath);
        var coordinator = new ApplicationCoordinator(
            new AllowedTargetParser(),
            new DnsResolver(logger),
            new FileTargetRepository(Paths.TargetFilePath),
            new ServiceStateRepository(Paths.ServiceStatePath),
            new WindowsFirewallManager(logger),
            new WireGuardManager(Paths, logger),
            logger);
        return (coordinator, logger);
    }

    /// <summary>
    /// The recursive delete also removes what the stubs wrote beneath the folder, such as
    /// stub-state.
    /// </summary>
    public void Dispose() => Directory.Delete(Paths.StateDirectory, recursive: true);

    private static string FindStubsDirectory()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until it finds one containing "stubs", and throws
        // once it passes the root without a match.
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            directory = directory.Parent ?? throw new InvalidOperationException("stubs/ was not found above the test output.");
        }

        return Path.Combine(directory.FullName, "stubs");
    }
}
