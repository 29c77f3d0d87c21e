/*
 * Exposes the firewall tool to the host through IToolPlugin, with fixed identity strings, a view
 * built on each CreateView call, and a shutdown that disposes the last created view and drops the
 * reference.
 */
using System.Windows.Controls;
using EldeDex.Contracts;
using EldeDex.Plugin.Firewall.Views;

namespace EldeDex.Plugin.Firewall;

public class FirewallPlugin : IToolPlugin
{
    private FirewallView? _view;

    public string Id => "EldeDex.Plugin.Firewall";
    public string Name => "防火墙管理";
    public string Version => "1.0.0";
    public string Description => "管理 Windows 防火墙规则，支持端口级别控制";
    public string Author => "EldeDex";
    public string? Icon => null;

    public UserControl CreateView()
    {
        _view = new FirewallView();
        return _view;
    }

    public void Initialize() { }

    public void Shutdown()
    {
        _view?.Dispose();
        _view = null;
    }
}
