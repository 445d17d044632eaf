/*
 * Record pairing an allowed target with its resolved IP and DNS server lists.
 */
using System.Collections.Generic;

namespace PrivateAccess.Windows.Models;

public sealed record ResolvedTarget(
    AllowedTarget AllowedTarget,
    IReadOnlyList<string> ResolvedIps,
    IReadOnlyList<string> DnsServers);
