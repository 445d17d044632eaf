/*
 * Runs provisioning-server.py under python3 on a free loopback port for one test class and waits
 * until it accepts connections. It also prepends the stubs directory to PATH, so tools looked up
 * by name resolve there first.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PrivateAccess.Windows.Tests;

/// <summary>
/// Starts stubs/provisioning-server.py on a free loopback port and puts stubs/ first on PATH.
/// </summary>
public sealed class ProvisioningServerFixture : IDisposable
{
    private readonly Process _server;

    public ProvisioningServerFixture()
    {
        // Binding to port 0 makes the OS pick a free port. The listener is then stopped so the
        // script can bind that same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _server = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(TestServices.StubsDirectory, "provisioning-server.py"), Port.ToString() },
            RedirectStandardError = true
        })!;
        // The empty handler and BeginErrorReadLine keep stderr drained, so a full pipe cannot
        // block the server.
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        WaitUntilListening();

        Environment.SetEnvironmentVariable(
            "PATH",
            TestServices.StubsDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public int Port { get; }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }

    private void WaitUntilListening()
    {
        // Polls up to 100 times, 100 ms apart, so it gives up after about ten seconds.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException("The provisioning stand-in did not start.");
    }
}
