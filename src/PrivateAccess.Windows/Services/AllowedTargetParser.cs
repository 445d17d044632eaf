/*
 * Turns a user-entered URL into an AllowedTarget. Blank, relative and non-web input is rejected
 * with an InvalidOperationException whose message is fit to show, and the effective port and path
 * are filled in.
 */
using System.Net;
using PrivateAccess.Windows.Models;

namespace PrivateAccess.Windows.Services;

public sealed class AllowedTargetParser
{
    public AllowedTarget Parse(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new InvalidOperationException("Allowed Target is required.");
        }

        if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("Enter a valid absolute URL.");
        }

        var scheme = uri.Scheme.ToLowerInvariant();
        if (scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException("Only http and https are supported.");
        }

        var port = uri.IsDefaultPort ? (scheme == "https" ? 443 : 80) : uri.Port;
        var host = uri.Host;
        var targetPath = string.IsNullOrWhiteSpace(uri.PathAndQuery) ? "/" : uri.PathAndQuery;
        var isIpAddress = IPAddress.TryParse(host, out _);

        return new AllowedTarget(input.Trim(), scheme, host, port, targetPath, isIpAddress);
    }
}
