using System;
using System.Windows;
using EldeDex.Contracts;
using EldeDex.Plugin.Firewall;

namespace FirewallHost;

/// <summary>
/// The host's part and no more: it loads the plug-in, shows its view in a window and shuts the
/// plug-in down when the window closes.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        IToolPlugin plugin = new FirewallPlugin();
        plugin.Initialize();
        var window = new Window { Title = plugin.Name, Content = plugin.CreateView(), Width = 800, Height = 600 };
        window.Closed += (_, _) => plugin.Shutdown();
        new Application().Run(window);
    }
}
