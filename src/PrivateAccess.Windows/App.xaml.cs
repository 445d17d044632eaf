/*
 * Checks the startup arguments for a maintenance command before normal startup runs. When the
 * command, the token flag and the expected token all match, services come straight from
 * Bootstrapper.CreateServices, the coordinator either turns off or saves a newline-joined target
 * list, and the app shuts down with exit code 0, or 1 after logging a failure. Any other arguments
 * lead to Bootstrapper.InitializeAsync.
 */
using System.Windows;
using PrivateAccess.Windows.Services;

namespace PrivateAccess.Windows;

public partial class App : Application
{
    private const string MaintenanceToken = "BCPA-MAINT-8F3D-6A91-27C4";
    private const string ReleaseCommand = "--bcpa-guardian-release";
    private const string WhitelistCommand = "--bcpa-guardian-whitelist";
    private const string TokenArgument = "--token";
    private const string TargetArgument = "--target";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (await TryHandleMaintenanceCommandAsync(e.Args))
        {
            return;
        }
        await Bootstrapper.InitializeAsync();
    }

    private static async Task<bool> TryHandleMaintenanceCommandAsync(IReadOnlyList<string> args)
    {
        // Arguments must begin with a command, then --token and the token, all compared ordinally;
        // anything shorter or different returns false so normal startup runs.
        if (args.Count < 3 ||
            !args[1].Equals(TokenArgument, StringComparison.Ordinal) ||
            !args[2].Equals(MaintenanceToken, StringComparison.Ordinal))
        {
            return false;
        }

        var (coordinator, logger) = Bootstrapper.CreateServices();
        try
        {
            // Release accepts no extra arguments; with extras it matches neither branch and
            // returns false, so normal startup still runs after services were created.
            if (args[0].Equals(ReleaseCommand, StringComparison.Ordinal) && args.Count == 3)
            {
                await coordinator.TurnOffAsync();
            }
            else if (args[0].Equals(WhitelistCommand, StringComparison.Ordinal))
            {
                var targets = ParseTargetArguments(args.Skip(3).ToArray());
                await coordinator.SaveTargetAsync(string.Join(Environment.NewLine, targets));
            }
            else
            {
                return false;
            }

            Current.Shutdown(0);
        }
        catch (Exception ex)
        {
            logger.Error(ex.ToString());
            Current.Shutdown(1);
        }

        return true;
    }

    private static IReadOnlyList<string> ParseTargetArguments(IReadOnlyList<string> args)
    {
        var targets = new List<string>();
        // Remaining arguments are read as flag/value pairs, so "--target a --target b" yields a
        // and b; a dangling flag or any other flag throws, which ends in exit code 1.
        for (var i = 0; i < args.Count; i += 2)
        {
            if (i + 1 >= args.Count || !args[i].Equals(TargetArgument, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Whitelist command expects one or more --target values.");
            }

            targets.Add(args[i + 1]);
        }

        if (targets.Count == 0)
        {
            throw new InvalidOperationException("Whitelist command expects one or more --target values.");
        }

        return targets;
    }
}
