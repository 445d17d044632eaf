/*
 * Immutable value record holding an allowed target's original text and its parsed parts.
 */
namespace PrivateAccess.Windows.Models;

public sealed record AllowedTarget(
    string OriginalValue,
    string? Scheme,
    string Host,
    int Port,
    string? Path,
    bool IsIpAddress);
