/*
 * Drives turn-on, turn-off, provisioning and launch recovery end to end against the fixture's
 * server. Results are checked through the state files the stubs write under a per-test folder and
 * through the generated WireGuard config. xUnit builds a new instance for each test, so each test
 * gets fresh files and freshly set environment variables while all share one server.
 */
using PrivateAccess.Windows.Services;

namespace PrivateAccess.Windows.Tests;

public sealed class ServiceTests : IClassFixture<ProvisioningServerFixture>, IDisposable
{
    private readonly TestServices _services = new();
    private readonly string _stubState;
    private readonly ApplicationCoordinator _coordinator;
    private readonly FileLogger _logger;

    public ServiceTests(ProvisioningServerFixture server)
    {
        // The folder sits inside the temporary state directory, so TestServices.Dispose removes it
        // along with everything else.
        _stubState = Path.Combine(_services.Paths.StateDirectory, "stub-state");
        Environment.SetEnvironmentVariable("PRIVATE_ACCESS_STUB_STATE", _stubState);
        // This is set again for every test, so the URL changed by ProvisioningErrorStopsTurnOn
        // does not carry over to other tests.
        Environment.SetEnvironmentVariable("PRIVATE_ACCESS_PROVISIONING_URL", $"http://127.0.0.1:{server.Port}/provision");
        (_coordinator, _logger) = _services.CreateServices();
    }

    public void Dispose() => _services.Dispose();

    /// <summary>
    /// Keeps the first space-separated token of each line, which is the rule name.
    /// </summary>
    private string[] RuleNames => File.ReadAllLines(Path.Combine(_stubState, "firewall-rules")).Select(rule => rule.Split(' ')[0]).ToArray();

    private string Profile => File.ReadAllText(Path.Combine(_stubState, "firewall-profile")).Trim();

    private bool TunnelRecorded => File.Exists(Path.Combine(_stubState, "tunnels", "wg-client"));

    /// <summary>
    /// Finds exactly one line starting with "key =" (Single throws if there are none or several).
    /// It splits at the first '=' only, so "PrivateKey = abc=" yields "abc=".
    /// </summary>
    private string ConfigValue(string key) => File.ReadAllLines(_services.Paths.WireGuardConfigPath)
        .Single(line => line.StartsWith(key + " =", StringComparison.Ordinal)).Split('=', 2)[1].Trim();

    private async Task TurnOnWithTwoTargetsAsync()
    {
        await _coordinator.SaveTargetAsync("http://127.0.0.1:8080/a\nhttps://localhost/b");
        await _coordinator.TurnOnAsync();
    }

    [Fact]
    public async Task TurnOnProvisionsStartsTunnelAndLocksFirewall()
    {
        await TurnOnWithTwoTargetsAsync();

        Assert.Matches(@"^10\.8\.0\.\d+/32$", ConfigValue("Address"));
        Assert.Equal("127.0.0.1:51820", ConfigValue("Endpoint"));
        Assert.True(TunnelRecorded);
        // The expected order is the WireGuard rule, then a TCP rule for each target with a UDP
        // rule added for the second, then the two DNS rules.
        Assert.Equal(
            [
                "PRIVATE_ACCESS_APP_ALLOW_WG",
                "PRIVATE_ACCESS_APP_ALLOW_TARGET_0_0_TCP",
                "PRIVATE_ACCESS_APP_ALLOW_TARGET_1_0_TCP",
                "PRIVATE_ACCESS_APP_ALLOW_TARGET_1_0_UDP",
                "PRIVATE_ACCESS_APP_ALLOW_DNS_1_1.1.1.1",
                "PRIVATE_ACCESS_APP_ALLOW_DNS_1_8.8.8.8"
            ],
            RuleNames);
        // The WireGuard rule must be limited to the endpoint written in the config.
        Assert.Contains("remoteip=127.0.0.1 remoteport=51820", File.ReadAllText(Path.Combine(_stubState, "firewall-rules")));
        Assert.Equal("Block", Profile);
        Assert.True(await _coordinator.ShouldAutoStartAsync());
    }

    [Fact]
    public async Task TurnOnWithoutTargetsIsRefused()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(_coordinator.TurnOnAsync);

        Assert.Equal("Save at least one allowed target first.", error.Message);
    }

    [Fact]
    public async Task TurnOffReleasesEverythingAndProtectionFollowsDesiredState()
    {
        await TurnOnWithTwoTargetsAsync();

        await _coordinator.TurnOffAsync();

        // After turn-off the rule file still exists, since ReadAllLines would throw otherwise, but
        // it is empty.
        Assert.Empty(RuleNames);
        Assert.False(TunnelRecorded);
        Assert.Equal("Allow", Profile);
        Assert.False(await _coordinator.ShouldAutoStartAsync());
        // Enforcement follows the stored desired state. While that state is off the profile stays
        // Allow, and writing true straight to the repository is enough to block again.
        await _coordinator.EnforceProtectionIfEnabledAsync();
        Assert.Equal("Allow", Profile);

        await new ServiceStateRepository(_services.Paths.ServiceStatePath).SaveDesiredEnabledAsync(true);
        await _coordinator.EnforceProtectionIfEnabledAsync();
        Assert.Equal("Block", Profile);
    }

    [Fact]
    public async Task DeviceIsProvisionedOnce()
    {
        await TurnOnWithTwoTargetsAsync();
        var privateKey = ConfigValue("PrivateKey");
        var address = ConfigValue("Address");

        // The second turn-on must reuse the saved key and address instead of provisioning again,
        // which the single log entry confirms.
        await _coordinator.TurnOnAsync();

        Assert.Equal(privateKey, ConfigValue("PrivateKey"));
        Assert.Equal(address, ConfigValue("Address"));
        Assert.Single(_logger.GetRecentEntries().Split(Environment.NewLine), entry => entry.Contains("Provisioned this device"));
        Assert.True(TunnelRecorded);
    }

    [Fact]
    public async Task ProvisioningErrorStopsTurnOn()
    {
        var url = Environment.GetEnvironmentVariable("PRIVATE_ACCESS_PROVISIONING_URL")!;
        // The server answers this path with 404. The coordinator already exists at this point, so
        // the URL must be read at turn-on time.
        Environment.SetEnvironmentVariable("PRIVATE_ACCESS_PROVISIONING_URL", url.Replace("/provision", "/missing"));
        await _coordinator.SaveTargetAsync("http://127.0.0.1:8080/a");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(_coordinator.TurnOnAsync);

        Assert.StartsWith("Provisioning failed: 404 ", error.Message);
        Assert.False(TunnelRecorded);
    }

    [Fact]
    public async Task RecoveryAtLaunchReportsResidualRulesOnlyWhileTheyStand()
    {
        await TurnOnWithTwoTargetsAsync();
        await _coordinator.RecoverIfNeededAsync();
        Assert.Contains("Residual firewall rules detected", _logger.GetRecentEntries());

        await _coordinator.TurnOffAsync();
        // A fresh coordinator and logger over the same files model a relaunch. After the rules are
        // removed, only this new logger's entries are checked.
        var (relaunched, relaunchedLogger) = _services.CreateServices();
        await relaunched.RecoverIfNeededAsync();
        Assert.DoesNotContain("Residual firewall rules detected", relaunchedLogger.GetRecentEntries());
    }
}
