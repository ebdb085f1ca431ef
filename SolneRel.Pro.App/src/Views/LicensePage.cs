/*
 * The License tab of the settings window, which is also the licence guide the main view's status
 * button opens. It shows the licence state and each stored key (tier, days left), takes a key to
 * activate on this device, checks the keys again with the licence server, deactivates one key or
 * all, and links to the purchase pages (where the 7-day trial starts) and the product site. Every
 * action goes through LicenseService, which runs one at a time; the page redraws on its Changed
 * event and shows the service's own message when an action is refused.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolneRel.Pro.App.Services;
using SolneRel.Pro.Core;

namespace SolneRel.Pro.App.Views;

/// <summary>ライセンスの状態・登録・解除・購入の案内。</summary>
public sealed class LicensePage : UserControl
{
    private readonly LicenseService _license;
    private readonly Func<string, string, string> T;
    private readonly bool _ja;

    internal readonly TextBlock _status = new() { FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
    internal readonly StackPanel _keys = new() { Spacing = 6 };
    internal readonly TextBox _key = new() { MinWidth = 360 };
    internal readonly Button _activate = new(), _validate = new(), _deactivateAll = new();
    /// <summary>The outcome of the last action: the service's message when it was refused.</summary>
    internal readonly SelectableTextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _howTo = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.8 };
    private readonly Button _buyView = new(), _buyEdit = new(), _site = new(), _support = new();
    private bool _running;

    public LicensePage(LicenseService license, Func<string, string, string> t)
    {
        _license = license;
        T = t;
        _ja = t("ja", "en") == "ja";
        FontSize = 14;
        if (McpSetupPanel.TextBrush is { } brush) Foreground = brush;
        Styles.Add(McpSetupPanel.UniformStyles());

        _key.Watermark = T("ライセンスキー（UVP-… や試用キー）", "License key (UVP-… or a trial key)");
        _activate.Content = T("登録", "Activate");
        ToolTip.SetTip(_activate, T("キーをこの PC で有効にする（ライセンスの窓口に 1 台分登録します）", "Activate the key on this PC (uses one device slot with the license server)"));
        _activate.Click += async (_, _) => await ActivateAsync();
        _key.KeyDown += async (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) await ActivateAsync(); };
        _validate.Content = T("確かめ直す", "Check Again");
        ToolTip.SetTip(_validate, T("登録したキーをライセンスの窓口で確かめ直す", "Check the registered keys with the license server again"));
        _validate.Click += async (_, _) => await RunAsync(async () => (await _license.ValidateAsync()).Error, T("確かめました", "Checked"));
        _deactivateAll.Content = T("すべて解除", "Deactivate All");
        ToolTip.SetTip(_deactivateAll, T("すべてのキーをこの PC から外す（ライセンスの窓口の登録も外します）", "Remove every key from this PC (its activations are released with the license server)"));
        _deactivateAll.Click += async (_, _) => await RunAsync(() => _license.DeactivateAsync(), T("解除しました", "Deactivated"));

        // The 7-day trial is one of the choices on the View purchase page.
        _buyView.Content = T("View License を買う・7 日試用を始める", "Buy a View License or Start the 7-Day Trial");
        _buyView.Click += (_, _) => Open(UvgLicenseIds.ViewCheckoutUrl);
        _buyEdit.Content = T("Edit Upgrade を買う", "Buy the Edit Upgrade");
        _buyEdit.Click += (_, _) => Open(UvgLicenseIds.EditUpgradeCheckoutUrl);
        _site.Content = T("製品のページ", "Product Page");
        _site.Click += (_, _) => Open(GrepSiteLinks.HelpLink);
        _support.Content = T("サポート", "Support");
        _support.Click += (_, _) => Open(GrepSiteLinks.SupportLink);

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new(4, 8, 10, 4),
                Spacing = 8,
                Children =
                {
                    Header(T("状態", "Status")),
                    _status,
                    _keys,
                    Header(T("キーを登録する", "Activate a Key")),
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _key, _activate } },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _validate, _deactivateAll } },
                    _message,
                    Header(T("キーを手に入れる", "Get a Key")),
                    _howTo,
                    new WrapPanel { Orientation = Orientation.Horizontal, Children = { _buyView, _buyEdit, _site, _support } },
                },
            },
        };
        foreach (var b in new[] { _buyView, _buyEdit, _site, _support }) b.Margin = new(0, 0, 8, 8);

        // Changed may come from a background revalidation, so the redraw is posted to the UI thread.
        EventHandler changed = (_, _) => Dispatcher.UIThread.Post(Refresh);
        AttachedToVisualTree += (_, _) => { _license.Changed += changed; Refresh(); };
        DetachedFromVisualTree += (_, _) => _license.Changed -= changed;
        Refresh();
    }

    private static TextBlock Header(string text) => new() { Text = text, FontWeight = FontWeight.Bold, FontFamily = SolneRel.Services.AppFonts.Ja, Margin = new(0, 6, 0, 0) };

    /// <summary>Redraws the state, the key rows and which purchase links apply.</summary>
    internal void Refresh()
    {
        _status.Text = _license.StatusLabel(_ja);
        _keys.Children.Clear();
        foreach (var entry in _license.Entries)
        {
            var days = entry.RemainingDays(DateTimeOffset.UtcNow);
            var left = entry.ExpiresUtcTicks == 0 ? T("期限なし", "no end date") : T($"残り {days ?? 0} 日", $"{days ?? 0} day(s) left");
            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Text = $"{LicenseSeal.Mask(entry.Key)}  ·  {LicenseService.TierLabel(entry.Tier, _ja)}  ·  {left}",
                FontFamily = McpSetupPanel.Mono,
                FontSize = 13,
            };
            var remove = new Button { Content = T("解除", "Deactivate"), IsEnabled = !_running };
            ToolTip.SetTip(remove, T("このキーをこの PC から外す", "Remove this key from this PC"));
            var key = entry.Key;
            remove.Click += async (_, _) => await RunAsync(() => _license.RemoveAsync(key), T("解除しました", "Deactivated"));
            var row = new DockPanel { Children = { remove, text } };
            DockPanel.SetDock(remove, Dock.Right);
            _keys.Children.Add(row);
        }
        _keys.IsVisible = _keys.Children.Count > 0;
        // With View bought, what is left to buy is the Edit Upgrade.
        var viewBought = _license.PurchasedFeatures.CanView;
        _howTo.Text = viewBought
            ? T(UvgLicenseIds.HowToGetEditJa, UvgLicenseIds.HowToGetEditEn)
            : T(UvgLicenseIds.HowToGetViewJa, UvgLicenseIds.HowToGetViewEn);
        _buyView.IsVisible = !viewBought;
        _buyEdit.IsVisible = !_license.PurchasedFeatures.CanEdit;
        _deactivateAll.IsEnabled = !_running && _license.Entries.Count > 0;
        _activate.IsEnabled = !_running;
        _validate.IsEnabled = !_running && _license.Entries.Count > 0;
    }

    /// <summary>Activates the typed key on this device (labelled with the computer's name).</summary>
    internal Task ActivateAsync() => RunAsync(async () =>
    {
        var (ok, error) = await _license.ActivateAsync(_key.Text ?? "", Environment.MachineName);
        if (ok) _key.Text = "";
        return ok ? null : error ?? T("登録できませんでした", "Could not activate");
    }, T("登録しました", "Activated"));

    /// <summary>Runs one action with the buttons off; shows its error, or the done text.</summary>
    private async Task RunAsync(Func<Task<string?>> action, string done)
    {
        if (_running) return;
        _running = true;
        _message.Text = T("ライセンスの窓口とやり取りしています…", "Talking to the license server…");
        _message.ClearValue(TextBlock.ForegroundProperty);
        Refresh();
        string? error;
        try { error = await action(); }
        catch (Exception e) { error = e.Message; }
        _running = false;
        _message.Text = error ?? done;
        if (error != null) _message.Foreground = new SolidColorBrush(Color.Parse("#B00020"));
        Refresh();
    }

    private void Open(string url)
    {
        if (TopLevel.GetTopLevel(this) is { } top) _ = top.Launcher.LaunchUriAsync(new Uri(url));
    }
}
