/*
 * Builds the fixed set of file locations the services share. A machine-wide state folder holds the
 * log, the target list, the service state, the provisioning state and the tunnel config, and the
 * two tunnel executables are located alongside them.
 */
using System;
using System.IO;

namespace PrivateAccess.Windows.Services;

public sealed record AppPaths(
    string StateDirectory,
    string LogFilePath,
    string TargetFilePath,
    string ServiceStatePath,
    string ProvisioningStatePath,
    string WireGuardConfigPath,
    string WireGuardExecutablePath,
    string WgExecutablePath)
{
    public static AppPaths Create()
    {
        var appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var stateDirectory = Path.Combine(appDataDirectory, "GalnoDorPrivateAccess");
        var appDirectory = AppContext.BaseDirectory;
        var bundledWireGuardExecutable = Path.Combine(appDirectory, "wireguard.exe");
        var bundledWgExecutable = Path.Combine(appDirectory, "wg.exe");

        // Each executable path points to the copy in the app's own folder when that file exists.
        // Otherwise it points into the state folder. The check happens only once, when Create
        // runs.
        return new AppPaths(
            stateDirectory,
            Path.Combine(stateDirectory, "app.log"),
            Path.Combine(stateDirectory, "allowed-target.json"),
            Path.Combine(stateDirectory, "service-state.json"),
            Path.Combine(stateDirectory, "provisioning-state.json"),
            Path.Combine(stateDirectory, "wg-client.conf"),
            File.Exists(bundledWireGuardExecutable) ? bundledWireGuardExecutable : Path.Combine(stateDirectory, "wireguard.exe"),
            File.Exists(bundledWgExecutable) ? bundledWgExecutable : Path.Combine(stateDirectory, "wg.exe"));
    }
}
