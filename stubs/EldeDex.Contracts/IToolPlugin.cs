// Stand-in for the host application's contract assembly (EldeDex.Contracts): only the members that
// FirewallPlugin implements.
using System.Windows.Controls;

namespace EldeDex.Contracts;

/// <summary>
/// A tool page that the host loads, initializes, shows and shuts down.
/// </summary>
public interface IToolPlugin
{
    string Id { get; }
    string Name { get; }
    string Version { get; }
    string Description { get; }
    string Author { get; }
    string? Icon { get; }

    UserControl CreateView();
    void Initialize();
    void Shutdown();
}
