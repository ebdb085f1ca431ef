/*
 * The licence guide the status button opens: what the licence allows now, and where to enter a key
 * or start the trial (the Settings window's License tab).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView
{
    private async Task ShowLicenseGuideAsync()
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var f = ProApp.License.Features;
        string state = f.CanEdit ? EditT("表示と編集が使えます。", "Viewing and editing are available.")
            : f.CanView ? EditT("表示が使えます。編集には Edit Upgrade が必要です。", "Viewing is available. Editing needs the Edit Upgrade.")
            : EditT("ライセンスがありません。検索・結果・矩形選択は使えません。", "No license: search results and rectangle selection are locked.");
        var close = new Button { Content = "OK", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        var dialog = new Window
        {
            Title = EditT("ライセンス", "License"),
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = LicenseStatusButton.Content as string ?? "", FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = state, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = L["ProLocked"], TextWrapping = TextWrapping.Wrap },
                    close,
                },
            },
        };
        close.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(owner);
    }
}
