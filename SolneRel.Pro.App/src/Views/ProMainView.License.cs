/*
 * The licence guide the status button opens: the Settings window's License tab, which shows what the
 * licence allows now, takes a key and links to the purchase and trial pages.
 */
using Avalonia.Controls;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView
{
    private Task ShowLicenseGuideAsync()
    {
        if (TopLevel.GetTopLevel(this) is Window owner) SettingsWindow.Open(owner, SettingsWindow.LicenseTab);
        return Task.CompletedTask;
    }
}
