namespace EldeDex.Plugin.Firewall.Models;

/// <summary>
/// One port rule of the plug-in's own group in the Windows firewall.
/// </summary>
public class FirewallRuleModel
{
    /// <summary>
    /// The firewall rule's unique name, the key for update and delete.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// The name the user typed.
    /// </summary>
    public string DisplayName { get; set; } = "";

    public int Port { get; set; }

    /// <summary>
    /// "TCP" or "UDP".
    /// </summary>
    public string Protocol { get; set; } = "TCP";

    public bool IsAllow { get; set; }

    /// <summary>
    /// The text that search matches: display name, port and protocol joined by spaces.
    /// </summary>
    public string SearchText => $"{DisplayName} {Port} {Protocol}";
}
