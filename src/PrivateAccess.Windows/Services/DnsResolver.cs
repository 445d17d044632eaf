/*
 * Turns an allowed target into the IPv4 addresses to permit, plus a set of extra addresses for
 * targets that need a name lookup.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using PrivateAccess.Windows.Models;

namespace PrivateAccess.Windows.Services;

public sealed class DnsResolver
{
    private readonly FileLogger _logger;

    public DnsResolver(FileLogger logger) => _logger = logger;

    public async Task<ResolvedTarget> ResolveAsync(AllowedTarget target)
    {
        // IP-literal targets skip DNS and carry an empty extra-address list.
        if (target.IsIpAddress)
        {
            return new ResolvedTarget(
                target,
                [target.Host],
                Array.Empty<string>());
        }

        _logger.Info($"Resolving target host {target.Host}");
        var addresses = await Dns.GetHostAddressesAsync(target.Host);
        // IPv6 results are dropped and duplicates are removed, so a host that has only IPv6
        // addresses fails the check below.
        var ipv4Addresses = addresses
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (ipv4Addresses.Length == 0)
        {
            throw new InvalidOperationException("No IPv4 address was found for the allowed target.");
        }

        // Named hosts also get this fixed pair of addresses as the last ResolvedTarget field.
        return new ResolvedTarget(target, ipv4Addresses, ["1.1.1.1", "8.8.8.8"]);
    }
}
