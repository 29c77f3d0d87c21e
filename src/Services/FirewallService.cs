using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using EldeDex.Plugin.Firewall.Models;
using Microsoft.PowerShell;

namespace EldeDex.Plugin.Firewall.Services;

/// <summary>
/// Drives the Windows firewall through Windows' NetSecurity cmdlets in a PowerShell runspace of its
/// own, one command at a time. Values go in as parameters, never into script text.
/// </summary>
public class FirewallService : IDisposable
{
    /// <summary>
    /// The firewall rule group that holds this plug-in's rules.
    /// </summary>
    private const string RuleGroup = "EldeDex";
    private static readonly string[] Profiles = { "Domain", "Private", "Public" };

    private readonly Runspace _runspace;
    private readonly object _lock = new();

    public FirewallService()
    {
        var state = InitialSessionState.CreateDefault();
        // A hosted runspace on Windows starts Restricted, which refuses NetSecurity's format files.
        if (OperatingSystem.IsWindows())
            state.ExecutionPolicy = ExecutionPolicy.RemoteSigned;
        _runspace = RunspaceFactory.CreateRunspace(state);
        _runspace.Open();
    }

    /// <summary>
    /// True when every firewall profile is enabled.
    /// </summary>
    public bool IsFirewallEnabled =>
        Invoke("Get-NetFirewallProfile").All(p => p.Properties["Enabled"].Value?.ToString() == "True");

    public void EnableFirewall() => SetProfilesEnabled("True");

    public void DisableFirewall() => SetProfilesEnabled("False");

    private void SetProfilesEnabled(string enabled) =>
        Invoke("Set-NetFirewallProfile", ("Profile", Profiles), ("Enabled", enabled));

    /// <summary>
    /// The rules of the plug-in's group, each with its port and protocol, as a new list.
    /// </summary>
    public List<FirewallRuleModel> GetRules()
    {
        var rules = new List<FirewallRuleModel>();
        // An empty group is no failure, although Get-NetFirewallRule reports it as not found.
        foreach (var rule in Invoke("Get-NetFirewallRule", true, ("Group", RuleGroup)))
        {
            var filter = Invoke("Get-NetFirewallPortFilter", ("AssociatedNetFirewallRule", rule)).First();
            rules.Add(new FirewallRuleModel
            {
                Name = rule.Properties["Name"].Value.ToString()!,
                DisplayName = rule.Properties["DisplayName"].Value?.ToString() ?? "",
                Port = int.Parse(filter.Properties["LocalPort"].Value.ToString()!),
                Protocol = filter.Properties["Protocol"].Value.ToString()!,
                IsAllow = rule.Properties["Action"].Value?.ToString() == "Allow",
            });
        }
        return rules;
    }

    public void AddRule(string displayName, int port, string protocol, bool isAllow) =>
        Invoke("New-NetFirewallRule",
            ("Name", Guid.NewGuid().ToString("B")), ("DisplayName", displayName), ("Group", RuleGroup),
            ("Direction", "Inbound"), ("Protocol", protocol), ("LocalPort", port.ToString()),
            ("Action", isAllow ? "Allow" : "Block"));

    /// <summary>
    /// Changes the rule of this Name; the Name itself stays.
    /// </summary>
    public void UpdateRule(string name, string displayName, int port, string protocol, bool isAllow) =>
        Invoke("Set-NetFirewallRule",
            ("Name", name), ("NewDisplayName", displayName), ("Protocol", protocol),
            ("LocalPort", port.ToString()), ("Action", isAllow ? "Allow" : "Block"));

    public void DeleteRule(string name) => Invoke("Remove-NetFirewallRule", ("Name", name));

    private List<PSObject> Invoke(string command, params (string Name, object Value)[] parameters) =>
        Invoke(command, false, parameters);

    /// <summary>
    /// Runs one cmdlet and throws its first error as an exception with the error's text. With
    /// allowNotFound, a not-found error means no output instead.
    /// </summary>
    private List<PSObject> Invoke(string command, bool allowNotFound, params (string Name, object Value)[] parameters)
    {
        lock (_lock)
        {
            using var shell = PowerShell.Create();
            shell.Runspace = _runspace;
            shell.AddCommand(command);
            foreach (var (name, value) in parameters)
                shell.AddParameter(name, value);
            var output = shell.Invoke().ToList();
            var error = shell.Streams.Error.FirstOrDefault(e =>
                !allowNotFound || e.CategoryInfo.Category != ErrorCategory.ObjectNotFound);
            if (error != null)
                throw new InvalidOperationException(error.Exception.Message, error.Exception);
            return output;
        }
    }

    public void Dispose()
    {
        _runspace.Dispose();
    }
}
