/*
 * Drives a WPF panel that shows and toggles the Windows Firewall state and lists port rules with
 * search, add, edit and delete. Every firewall operation goes through one FirewallService
 * instance, which Dispose releases. Firewall changes run on a background task, and their failures
 * are reported back through the Dispatcher. The rule list is the default collection view over the
 * rules the service returns, filtered by the search box text. Add and edit share one panel, told
 * apart by _editingRuleName.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using EldeDex.Plugin.Firewall.Models;
using EldeDex.Plugin.Firewall.Services;

namespace EldeDex.Plugin.Firewall.Views;

public partial class FirewallView : UserControl, IDisposable
{
    private readonly FirewallService _firewall = new();
    /// <summary>
    /// Filtered view currently bound to RuleListView. It is replaced on each reload and stays null
    /// until the first load.
    /// </summary>
    private ICollectionView? _filteredView;
    /// <summary>
    /// Service-side name of the rule the panel is changing, or null when the panel adds a new rule;
    /// save uses it to choose UpdateRule or AddRule.
    /// </summary>
    private string? _editingRuleName;

    public FirewallView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The handler detaches itself so status and rules load only on the first Loaded, not each
        // time the control re-enters the visual tree.
        Loaded -= OnLoaded;
        RefreshFirewallStatus();
        LoadRules();
    }

    private void RefreshFirewallStatus()
    {
        var enabled = _firewall.IsFirewallEnabled;
        // Handlers are removed while IsChecked is set, so syncing the switch to the real state
        // does not run SwitchFirewall_Changed and issue an enable or disable call.
        SwitchFirewall.Checked -= SwitchFirewall_Changed;
        SwitchFirewall.Unchecked -= SwitchFirewall_Changed;
        SwitchFirewall.IsChecked = enabled;
        SwitchFirewall.Checked += SwitchFirewall_Changed;
        SwitchFirewall.Unchecked += SwitchFirewall_Changed;
        UpdateFirewallUI(enabled);
    }

    private void UpdateFirewallUI(bool enabled)
    {
        if (enabled)
        {
            TxtStatusIcon.Text = "SHIELD";
            TxtStatusTitle.Text = "防火墙已开启";
            TxtStatusDesc.Text = "您的计算机处于保护状态";
            FirewallStatusBorder.Background = new SolidColorBrush(Color.FromRgb(250, 250, 250));
            FirewallStatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(224, 224, 224));
            WarningBanner.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtStatusIcon.Text = "!!";
            TxtStatusTitle.Text = "防火墙已关闭";
            TxtStatusDesc.Text = "计算机面临安全风险";
            FirewallStatusBorder.Background = new SolidColorBrush(Color.FromRgb(255, 243, 224));
            FirewallStatusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 152, 0));
            WarningBanner.Visibility = Visibility.Visible;
        }
    }

    private async void SwitchFirewall_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked already holds the new position here, and only turning the firewall off asks
        // for confirmation.
        var enabled = SwitchFirewall.IsChecked == true;
        if (!enabled)
        {
            var result = MessageBox.Show(
                "关闭防火墙将使您的计算机面临安全风险。\n\n" +
                "确定要关闭 Windows 防火墙吗？",
                "安全警告",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                // 回退 CheckBox 到原来状态
                SwitchFirewall.Checked -= SwitchFirewall_Changed;
                SwitchFirewall.Unchecked -= SwitchFirewall_Changed;
                SwitchFirewall.IsChecked = true;
                SwitchFirewall.Checked += SwitchFirewall_Changed;
                SwitchFirewall.Unchecked += SwitchFirewall_Changed;
                return;
            }
        }

        // The firewall call runs off the UI thread. Afterwards the UI shows the requested state,
        // or, when the call failed, its error and the firewall's actual state.
        var switched = await Task.Run(() =>
        {
            try
            {
                if (enabled)
                    _firewall.EnableFirewall();
                else
                    _firewall.DisableFirewall();
                return true;
            }
            catch (Exception ex)
            {
                // The catch runs on a worker thread, so the error dialog is marshalled to the UI
                // thread.
                Dispatcher.Invoke(() => MessageBox.Show($"操作失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error));
                return false;
            }
        });

        if (switched)
            UpdateFirewallUI(enabled);
        else
            RefreshFirewallStatus();
    }

    private void BtnOpenSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the .msc console file, which is not an
            // executable itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("WF.msc") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"无法打开防火墙设置: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LoadRules()
    {
        var rules = _firewall.GetRules();
        // The returned collection's default view gets the filter, and with an empty search box
        // every rule passes.
        _filteredView = CollectionViewSource.GetDefaultView(rules);
        _filteredView.Filter = FilterRule;
        RuleListView.ItemsSource = _filteredView;
        UpdateEmptyHint();
    }

    private void RefreshRules()
    {
        var rules = _firewall.GetRules();
        var keyword = SearchBox.Text.Trim();

        // The rules are fetched again, so the default view of this new result is taken and given
        // the filter before it is rebound.
        _filteredView = CollectionViewSource.GetDefaultView(rules);
        _filteredView.Filter = FilterRule;
        RuleListView.ItemsSource = _filteredView;

        if (!string.IsNullOrEmpty(keyword))
            _filteredView.Refresh();

        UpdateEmptyHint();
    }

    private bool FilterRule(object obj)
    {
        // Items that are not FirewallRuleModel are hidden, and the keyword is read live from the
        // search box on each call.
        if (obj is not FirewallRuleModel rule) return false;
        var keyword = SearchBox.Text.Trim();
        if (string.IsNullOrEmpty(keyword)) return true;
        return MatchesFuzzy(rule.SearchText, keyword);
    }

    /// <summary>
    /// Case-insensitive AND search on space-separated tokens, where each token must be a substring
    /// of the text. For keyword "Tcp 80" the tokens are tcp and 80, so "Web TCP 8080" matches and
    /// "Web UDP 53" does not. Null or empty text never matches.
    /// </summary>
    private static bool MatchesFuzzy(string text, string keyword)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var lower = text.ToLowerInvariant();
        var tokens = keyword.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tokens.All(t => lower.Contains(t));
    }

    private void UpdateEmptyHint()
    {
        // Enumerating the view yields only items that pass the filter, and with no view yet the
        // hint is shown.
        var hasResults = _filteredView?.Cast<object>().Any() == true;
        TxtEmptyHint.Visibility = hasResults ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var hasText = !string.IsNullOrEmpty(SearchBox.Text);
        TxtSearchPlaceholder.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
        BtnClearSearch.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        // Re-applies the filter on each keystroke, then sets the empty hint from the new result.
        _filteredView?.Refresh();
        UpdateEmptyHint();
    }

    /// <summary>
    /// Clearing the text raises TextChanged, which resets the placeholder, the clear button and the
    /// filter.
    /// </summary>
    private void BtnClearSearch_Click(object sender, RoutedEventArgs e) => SearchBox.Text = "";

    // ==================== 规则编辑 ====================

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        // Null marks the shared panel as adding. The fields reset to an empty name and port and to
        // the first protocol and action items.
        _editingRuleName = null;
        TxtEditTitle.Text = "添加规则";
        TxtRuleName.Text = "";
        TxtRulePort.Text = "";
        CmbProtocol.SelectedIndex = 0;
        CmbAction.SelectedIndex = 0;
        TxtEditError.Visibility = Visibility.Collapsed;
        EditPanel.Visibility = Visibility.Visible;
        TxtRuleName.Focus();
    }

    private void BtnCancelEdit_Click(object sender, RoutedEventArgs e)
    {
        EditPanel.Visibility = Visibility.Collapsed;
        TxtEditError.Visibility = Visibility.Collapsed;
        // Forgets the edited rule so a later save cannot update it.
        _editingRuleName = null;
    }

    private async void BtnSaveRule_Click(object sender, RoutedEventArgs e)
    {
        var displayName = TxtRuleName.Text.Trim();
        if (string.IsNullOrEmpty(displayName))
        {
            ShowEditError("请输入规则名称");
            return;
        }

        // Rejects non-numeric text and ports outside 1 to 65535, such as 0 or 70000, before any
        // firewall call.
        if (!int.TryParse(TxtRulePort.Text.Trim(), out var port) || port < 1 || port > 65535)
        {
            ShowEditError("端口必须在 1-65535 之间");
            return;
        }

        // Protocol is the selected item's text, or TCP when nothing is selected. The action counts
        // as allow only when the selected item's text is 允许.
        var protocol = (CmbProtocol.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "TCP";
        bool isAllow = (CmbAction.SelectedItem as ComboBoxItem)?.Content?.ToString() == "允许";

        var saved = await Task.Run(() =>
        {
            try
            {
                // _editingRuleName is read when the task runs. It holds the service-side name,
                // while displayName is what the user typed.
                if (_editingRuleName != null)
                    _firewall.UpdateRule(_editingRuleName, displayName, port, protocol, isAllow);
                else
                    _firewall.AddRule(displayName, port, protocol, isAllow);
                return true;
            }
            catch (Exception ex)
            {
                // The error text is set on the UI thread because this code runs on the worker.
                Dispatcher.Invoke(() =>
                {
                    ShowEditError("操作失败: " + ex.Message);
                });
                return false;
            }
        });

        // A failed save leaves the panel open with its error and what the user typed.
        if (!saved) return;
        EditPanel.Visibility = Visibility.Collapsed;
        // Re-reads the rules so the list shows the saved change under the current filter.
        RefreshRules();
    }

    private void ShowEditError(string message)
    {
        TxtEditError.Text = message;
        TxtEditError.Visibility = Visibility.Visible;
    }

    private void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is FirewallRuleModel rule)
        {
            // Tag carries the row's rule. Its Name identifies the rule for UpdateRule, and its
            // DisplayName fills the editable field.
            _editingRuleName = rule.Name;
            TxtEditTitle.Text = "编辑规则";
            TxtRuleName.Text = rule.DisplayName;
            TxtRulePort.Text = rule.Port.ToString();
            // Index 1 is used only for UDP, so any other protocol shows as the first item. For the
            // action, index 0 is allow and index 1 is block.
            CmbProtocol.SelectedIndex = rule.Protocol == "UDP" ? 1 : 0;
            CmbAction.SelectedIndex = rule.IsAllow ? 0 : 1;
            TxtEditError.Visibility = Visibility.Collapsed;
            EditPanel.Visibility = Visibility.Visible;
            TxtRuleName.Focus();
        }
    }

    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not FirewallRuleModel rule) return;

        var result = MessageBox.Show(
            $"确定要删除规则「{rule.DisplayName}」(端口 {rule.Port}) 吗？",
            "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        // Delete failures are shown on the UI thread. The list is refreshed either way, so it
        // shows what the service still returns.
        await Task.Run(() => { try { _firewall.DeleteRule(rule.Name); } catch (Exception ex) { Dispatcher.Invoke(() => MessageBox.Show($"删除失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error)); } });
        RefreshRules();
    }

    private void RuleListView_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Does the same panel setup as BtnEdit_Click, but takes the rule from the current
        // selection.
        if (RuleListView.SelectedItem is FirewallRuleModel rule)
        {
            _editingRuleName = rule.Name;
            TxtEditTitle.Text = "编辑规则";
            TxtRuleName.Text = rule.DisplayName;
            TxtRulePort.Text = rule.Port.ToString();
            CmbProtocol.SelectedIndex = rule.Protocol == "UDP" ? 1 : 0;
            CmbAction.SelectedIndex = rule.IsAllow ? 0 : 1;
            TxtEditError.Visibility = Visibility.Collapsed;
            EditPanel.Visibility = Visibility.Visible;
            TxtRuleName.Focus();
        }
    }

    public void Dispose()
    {
        // Releases the service. FirewallPlugin.Shutdown reaches this through the view.
        _firewall.Dispose();
    }
}
