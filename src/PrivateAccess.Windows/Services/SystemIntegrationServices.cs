/*
 * Builds and removes an outbound Windows Firewall lockdown. Every profile's default outbound
 * action is set to Block, and named allow rules open only the WireGuard endpoint, each resolved
 * target address and port, and each target's DNS servers on port 53. Rules are added with netsh
 * and found or deleted through PowerShell name matching on the two prefixes. ApplyKillSwitchAsync
 * calls RemoveRulesAsync first, which also restores Allow as the default outbound action. Every
 * command goes through one ShellCommandRunner, and its exit code decides success.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using PrivateAccess.Windows.Models;

namespace PrivateAccess.Windows.Services;

public sealed record ShellCommandResult(int ExitCode, string StandardOutput, string StandardError);

public sealed class WindowsFirewallManager
{
    /// <summary>
    /// Every rule name starts with one of these prefixes, so the wildcard lookups below can find
    /// the rules again.
    /// </summary>
    public const string AllowPrefix = "PRIVATE_ACCESS_APP_ALLOW";
    public const string BlockPrefix = "PRIVATE_ACCESS_APP_BLOCK";
    private readonly FileLogger _logger;
    private readonly ShellCommandRunner _runner = new();

    public WindowsFirewallManager(FileLogger logger)
    {
        _logger = logger;
    }

    public async Task ApplyKillSwitchAsync(string wireGuardEndpointIp, int wireGuardEndpointPort, IReadOnlyList<ResolvedTarget> targets)
    {
        _logger.Info("Applying Windows Firewall kill-switch rules");
        // Removal ignores most failures, so applying on a machine with no earlier rules still
        // proceeds.
        await RemoveRulesAsync();
        // The profile is set to Block before any allow rule is added, so if a later add throws,
        // outbound traffic stays blocked.
        await EnforceKillSwitchProfileAsync();

        // RequireIpAddress throws on host names, so the endpoint must already be an address
        // literal.
        await RunNetshAsync($"advfirewall firewall add rule name=\"{AllowPrefix}_WG\" dir=out action=allow protocol=UDP remoteip={RequireIpAddress(wireGuardEndpointIp)} remoteport={wireGuardEndpointPort}");

        for (var index = 0; index < targets.Count; index++)
        {
            var target = targets[index];
            for (var ipIndex = 0; ipIndex < target.ResolvedIps.Count; ipIndex++)
            {
                var resolvedIp = RequireIpAddress(target.ResolvedIps[ipIndex]);
                // For target 1's second address the rule is named
                // PRIVATE_ACCESS_APP_ALLOW_TARGET_1_1_TCP, which the _TARGET_* pattern in
                // RemoveRulesAsync matches.
                await RunNetshAsync($"advfirewall firewall add rule name=\"{AllowPrefix}_TARGET_{index}_{ipIndex}_TCP\" dir=out action=allow protocol=TCP remoteip={resolvedIp} remoteport={target.AllowedTarget.Port}");
                // Targets with the https scheme also get a UDP rule on the same port.
                if (target.AllowedTarget.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
                {
                    await RunNetshAsync($"advfirewall firewall add rule name=\"{AllowPrefix}_TARGET_{index}_{ipIndex}_UDP\" dir=out action=allow protocol=UDP remoteip={resolvedIp} remoteport={target.AllowedTarget.Port}");
                }
            }

            foreach (var dnsServer in target.DnsServers)
            {
                var dnsAddress = RequireIpAddress(dnsServer);
                // The name includes the target index and the address, so two targets that share a
                // DNS server get separate rules, which RemoveDnsRulesAsync deletes by wildcard.
                await RunNetshAsync($"advfirewall firewall add rule name=\"{AllowPrefix}_DNS_{index}_{dnsAddress}\" dir=out action=allow protocol=UDP remoteip={dnsAddress} remoteport=53");
            }
        }

        await EnforceKillSwitchProfileAsync();
    }

    public async Task RemoveRulesAsync()
    {
        // Outbound traffic is restored first, so it works again even if the deletions below fail.
        await RunPowerShellAsync("Set-NetFirewallProfile -Profile Domain,Private,Public -DefaultOutboundAction Allow", ignoreFailure: true);
        await RunNetshAsync($"advfirewall firewall delete rule name=\"{AllowPrefix}_WG\"", ignoreFailure: true);
        await RunNetshAsync($"advfirewall firewall delete rule name=\"{AllowPrefix}_TARGET\"", ignoreFailure: true);
        // A netsh delete only matches an exact name, so the numbered target rules are removed by
        // pattern.
        await RemovePrefixedRulesAsync($"{AllowPrefix}_TARGET_*");
        await RunNetshAsync($"advfirewall firewall delete rule name=\"{BlockPrefix}_TCP\"", ignoreFailure: true);
        await RunNetshAsync($"advfirewall firewall delete rule name=\"{BlockPrefix}_UDP\"", ignoreFailure: true);
        await RemoveDnsRulesAsync();
    }

    public async Task<bool> HasResidualRulesAsync()
    {
        // The block prefix is only checked when no allow rule is found.
        return await RunPowerShellContainsPrefixAsync(AllowPrefix)
            || await RunPowerShellContainsPrefixAsync(BlockPrefix);
    }

    public async Task EnforceKillSwitchProfileAsync()
    {
        // Also starts the firewall service, sets it to start automatically and enables all three
        // profiles. A failure throws.
        await RunPowerShellAsync("Set-Service -Name mpssvc -StartupType Automatic; Start-Service -Name mpssvc; Set-NetFirewallProfile -Profile Domain,Private,Public -Enabled True -DefaultOutboundAction Block");
    }

    private static string RequireIpAddress(string value)
    {
        if (!IPAddress.TryParse(value, out var address))
        {
            throw new InvalidOperationException($"Invalid IP address for firewall rule: {value}");
        }

        // Only the parsed address's own text reaches the netsh arguments, never the raw input.
        return address.ToString();
    }

    private async Task RunNetshAsync(string arguments, bool ignoreFailure = false)
    {
        var code = await _runner.RunAsync("netsh", arguments);
        if (code != 0 && !ignoreFailure)
        {
            throw new InvalidOperationException($"netsh failed: {arguments}");
        }
    }

    private async Task RunPowerShellAsync(string command, bool ignoreFailure = false)
    {
        // The command is placed inside double quotes, so commands passed here must contain none of
        // their own.
        var code = await _runner.RunAsync("powershell", $"-NoProfile -Command \"{command}\"");
        if (code != 0 && !ignoreFailure)
        {
            throw new InvalidOperationException($"PowerShell firewall command failed: {command}");
        }
    }

    private async Task RemoveDnsRulesAsync()
    {
        // The exit code is ignored, so a missing rule or a failed removal does not throw.
        await _runner.RunAsync("powershell", $"-NoProfile -Command \"Get-NetFirewallRule | Where-Object {{ $_.DisplayName -like '{AllowPrefix}_DNS_*' }} | Remove-NetFirewallRule\"");
    }

    private async Task RemovePrefixedRulesAsync(string pattern)
    {
        var script = $"Get-NetFirewallRule | Where-Object {{ $_.DisplayName -like '{pattern}' }} | Remove-NetFirewallRule";
        await _runner.RunAsync("powershell", $"-NoProfile -Command \"{script}\"");
    }

    private async Task<bool> RunPowerShellContainsPrefixAsync(string prefix)
    {
        // Exits with 0 when at least one rule name matches the prefix, so a result of true means a
        // matching rule remains.
        var script = $"$rule = Get-NetFirewallRule | Where-Object {{ $_.DisplayName -like '{prefix}*' }} | Select-Object -First 1; if ($null -ne $rule) {{ exit 0 }} else {{ exit 1 }}";
        return await _runner.RunAsync("powershell", $"-NoProfile -Command \"{script}\"") == 0;
    }
}
