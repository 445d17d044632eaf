namespace PrivateAccess.Windows.Models;

/// <summary>
/// Represents the connection state.
/// </summary>
public enum ConnectionStatus
{
    /// <summary>
    /// First member, so default(ConnectionStatus) and unset fields read as Disconnected.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}
