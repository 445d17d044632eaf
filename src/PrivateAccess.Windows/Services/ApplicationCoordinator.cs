/*
 * Drives turning protection on and off: it parses and stores allowed targets, resolves them to
 * IPv4 addresses, starts the tunnel, applies firewall rules and records whether protection should
 * stay on. Targets are cached in memory after the first load and replaced on save. On a failed
 * turn-on, and on every turn-off, rules are removed and then the tunnel is stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using PrivateAccess.Windows.Models;

namespace PrivateAccess.Windows.Services;

public sealed class ApplicationCoordinator
{
    private static readonly bool EnableKillSwitch = true;
    private readonly AllowedTargetParser _parser;
    private readonly DnsResolver _dnsResolver;
    private readonly FileTargetRepository _targetRepository;
    private readonly ServiceStateRepository _serviceStateRepository;
    private readonly WindowsFirewallManager _firewallManager;
    private readonly WireGuardManager _wireGuardManager;
    private readonly FileLogger _logger;
    /// <summary>
    /// Stays null until the first load, then holds whatever the repository returned. An empty list
    /// is non-null, so it also stays cached until a forced reload or a save.
    /// </summary>
    private IReadOnlyList<AllowedTarget>? _currentTargets;

    public ApplicationCoordinator(
        AllowedTargetParser parser,
        DnsResolver dnsResolver,
        FileTargetRepository targetRepository,
        ServiceStateRepository serviceStateRepository,
        WindowsFirewallManager firewallManager,
        WireGuardManager wireGuardManager,
        FileLogger logger)
    {
        _parser = parser;
        _dnsResolver = dnsResolver;
        _targetRepository = targetRepository;
        _serviceStateRepository = serviceStateRepository;
        _firewallManager = firewallManager;
        _wireGuardManager = wireGuardManager;
        _logger = logger;
    }

    public async Task<AllowedTarget?> LoadTargetAsync()
    {
        var targets = await LoadTargetsAsync();
        return targets.FirstOrDefault();
    }

    public async Task<IReadOnlyList<AllowedTarget>> LoadTargetsAsync(bool forceReload = false)
    {
        if (forceReload)
        {
            _currentTargets = null;
        }

        return _currentTargets ??= await _targetRepository.LoadAllAsync();
    }

    public async Task SaveTargetAsync(string value)
    {
        // Parsing runs before the write, so invalid input throws and leaves both the file and the
        // cache unchanged.
        var parsed = ParseTargets(value);
        await _targetRepository.SaveAllAsync(parsed);
        _currentTargets = parsed;
        _logger.Info($"Saved {parsed.Count} allowed target(s)");
    }

    public async Task TurnOnAsync()
    {
        var targets = await LoadTargetsAsync();

        if (targets.Count == 0)
        {
            throw new InvalidOperationException("Save at least one allowed target first.");
        }

        var resolvedTargets = new List<ResolvedTarget>();
        // Targets are resolved one at a time. A failed lookup throws here, before the tunnel
        // starts, so there is nothing to undo.
        foreach (var target in targets)
        {
            resolvedTargets.Add(await _dnsResolver.ResolveAsync(target));
        }

        var (host, port) = await _wireGuardManager.GetEndpointAsync();
        // An IP literal is used as-is. Otherwise the first IPv4 address from DNS is taken, and
        // First throws when there is none, still before anything is started.
        var endpointIp = IPAddress.TryParse(host, out _)
            ? host
            : (await Dns.GetHostAddressesAsync(host)).First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString();

        try
        {
            await _wireGuardManager.StartAsync();

            if (EnableKillSwitch)
            {
                await _firewallManager.ApplyKillSwitchAsync(endpointIp, port, resolvedTargets);
            }
            else
            {
                await _firewallManager.RemoveRulesAsync();
                _logger.Info("Kill switch is disabled for testing; normal internet remains available.");
            }

            await _serviceStateRepository.SaveDesiredEnabledAsync(true);
            _logger.Info($"Service enabled for {targets.Count} allowed target(s)");
        }
        catch
        {
            // A failure while starting, setting up the firewall or saving state rolls back the
            // rules and the tunnel, then rethrows the original exception. If the rollback itself
            // throws, that exception replaces it.
            await SafeRestoreAsync();
            throw;
        }
    }

    public async Task TurnOffAsync()
    {
        // Restores first, then records the off state. If restoring throws, the saved desired state
        // stays on.
        await SafeRestoreAsync();
        await _serviceStateRepository.SaveDesiredEnabledAsync(false);
        _logger.Info("Service disabled");
    }

    public Task<bool> ShouldAutoStartAsync() => _serviceStateRepository.LoadDesiredEnabledAsync();

    public async Task EnforceProtectionIfEnabledAsync()
    {
        // Only reapplies the firewall profile when the saved state says protection should be on.
        if (!EnableKillSwitch || !await _serviceStateRepository.LoadDesiredEnabledAsync())
        {
            return;
        }

        await _firewallManager.EnforceKillSwitchProfileAsync();
    }

    public async Task RecoverIfNeededAsync()
    {
        if (await _firewallManager.HasResidualRulesAsync())
        {
            _logger.Info("Residual firewall rules detected");
        }
    }

    public IReadOnlyList<AllowedTarget> ValidateTargets(string value) => ParseTargets(value);

    private IReadOnlyList<AllowedTarget> ParseTargets(string value)
    {
        // Blank lines and surrounding spaces are dropped. Targets whose OriginalValue matches
        // ignoring case keep only their first occurrence, in input order. A line the parser throws
        // on fails the whole call.
        var allowedTargets = value
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(_parser.Parse)
            .GroupBy(target => target.OriginalValue, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

        if (allowedTargets.Length == 0)
        {
            throw new InvalidOperationException("At least one allowed target is required.");
        }

        return allowedTargets;
    }

    /// <summary>
    /// Rules are removed before the tunnel is stopped. A throw from the first step skips the
    /// second.
    /// </summary>
    private async Task SafeRestoreAsync()
    {
        await _firewallManager.RemoveRulesAsync();
        await _wireGuardManager.StopAsync();
    }
}
