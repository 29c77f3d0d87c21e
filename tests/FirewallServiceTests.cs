using System;
using System.IO;
using System.Linq;
using EldeDex.Plugin.Firewall.Services;
using Xunit;

namespace EldeDex.Plugin.Firewall.Tests;

/// <summary>
/// Runs the service against stubs/NetSecurity, each test on a firewall state file of its own.
/// </summary>
public class FirewallServiceTests : IDisposable
{
    private readonly string _statePath = Path.Combine(Path.GetTempPath(), $"firewall-{Guid.NewGuid()}.json");
    private readonly FirewallService _firewall;

    public FirewallServiceTests()
    {
        // Set before the service opens its runspace, because the stub cmdlets keep their state in
        // the file this names.
        Environment.SetEnvironmentVariable("FIREWALL_STUB_STATE", _statePath);
        _firewall = new FirewallService();
    }

    public void Dispose()
    {
        _firewall.Dispose();
        File.Delete(_statePath);
    }

    [Fact]
    public void SwitchesTheFirewallOffAndOn()
    {
        // A new state file starts with every profile enabled.
        Assert.True(_firewall.IsFirewallEnabled);
        _firewall.DisableFirewall();
        Assert.False(_firewall.IsFirewallEnabled);
        _firewall.EnableFirewall();
        Assert.True(_firewall.IsFirewallEnabled);
    }

    [Fact]
    public void AddedRulesAreListedByTheNextService()
    {
        _firewall.AddRule("Web", 80, "TCP", true);
        _firewall.AddRule("DNS", 53, "UDP", false);

        // A second service with its own runspace reads the same state file, so rules outlive the
        // service that added them.
        using var next = new FirewallService();
        var rules = next.GetRules();

        Assert.Equal(new[] { ("Web", 80, "TCP", true), ("DNS", 53, "UDP", false) },
            rules.Select(r => (r.DisplayName, r.Port, r.Protocol, r.IsAllow)));
        // Each add draws a new GUID name, so two adds give two distinct keys.
        Assert.Equal(2, rules.Select(r => r.Name).Distinct().Count());
    }

    [Fact]
    public void EditKeepsTheNameAndChangesTheRest()
    {
        _firewall.AddRule("Web", 80, "TCP", true);
        var name = _firewall.GetRules().Single().Name;

        _firewall.UpdateRule(name, "Game", 27015, "UDP", false);

        var rule = _firewall.GetRules().Single();
        Assert.Equal((name, "Game", 27015, "UDP", false), (rule.Name, rule.DisplayName, rule.Port, rule.Protocol, rule.IsAllow));
    }

    [Fact]
    public void DeleteRemovesOnlyThatRule()
    {
        _firewall.AddRule("Web", 80, "TCP", true);
        _firewall.AddRule("DNS", 53, "UDP", true);

        // Rules are listed in the order they were added, so First is Web.
        _firewall.DeleteRule(_firewall.GetRules().First().Name);

        Assert.Equal("DNS", _firewall.GetRules().Single().DisplayName);
    }

    [Fact]
    public void SearchTextJoinsNamePortAndProtocol()
    {
        _firewall.AddRule("Web", 80, "TCP", true);

        Assert.Equal("Web 80 TCP", _firewall.GetRules().Single().SearchText);
    }

    [Fact]
    public void AnEmptyGroupListsNoRules()
    {
        // Covers the not-found report that GetRules turns into an empty list.
        Assert.Empty(_firewall.GetRules());
    }

    [Fact]
    public void UpdateOrDeleteOfAnUnknownNameThrowsTheCmdletsMessage()
    {
        var update = Assert.Throws<InvalidOperationException>(() => _firewall.UpdateRule("missing", "Web", 80, "TCP", true));
        var delete = Assert.Throws<InvalidOperationException>(() => _firewall.DeleteRule("missing"));

        // The cmdlet's own error text becomes the exception message.
        Assert.Contains("No MSFT_NetFirewallRule objects found with property 'Name' equal to 'missing'", update.Message);
        Assert.Equal(update.Message, delete.Message);
    }
}
