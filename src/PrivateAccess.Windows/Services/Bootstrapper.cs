/*
 * Wires every service by hand from the shared paths, then checks for leftover firewall rules
 * before showing the main window.
 */
using System.IO;
using System.Threading.Tasks;
using PrivateAccess.Windows.ViewModels;
using PrivateAccess.Windows.Views;

namespace PrivateAccess.Windows.Services;

public static class Bootstrapper
{
    public static async Task InitializeAsync()
    {
        var (coordinator, logger) = CreateServices();
        // Runs before the window appears. The shown check only logs when residual rules exist and
        // removes nothing.
        await coordinator.RecoverIfNeededAsync();

        var viewModel = new MainViewModel(coordinator, logger);
        var window = new MainWindow(viewModel);
        window.Show();
    }

    /// <summary>
    /// Returns the coordinator and logger without creating any window. One logger instance is
    /// passed to every service that takes one.
    /// </summary>
    public static (ApplicationCoordinator Coordinator, FileLogger Logger) CreateServices()
    {
        var paths = AppPaths.Create();
        // The state folder is created up front so it exists before any service writes into it.
        Directory.CreateDirectory(paths.StateDirectory);

        var logger = new FileLogger(paths.LogFilePath);
        var targetRepository = new FileTargetRepository(paths.TargetFilePath);
        var serviceStateRepository = new ServiceStateRepository(paths.ServiceStatePath);
        var parser = new AllowedTargetParser();
        var dnsResolver = new DnsResolver(logger);
        var firewallManager = new WindowsFirewallManager(logger);
        var wireGuardManager = new WireGuardManager(paths, logger);

        var coordinator = new ApplicationCoordinator(
            parser,
            dnsResolver,
            targetRepository,
            serviceStateRepository,
            firewallManager,
            wireGuardManager,
            logger);

        return (coordinator, logger);
    }
}
