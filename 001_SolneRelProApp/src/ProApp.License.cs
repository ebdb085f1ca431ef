/*
 * The window's licence service, made once as the window starts (App): it reads the stored keys,
 * settles the first-run record and works out the features; when a stored key is due for its
 * periodic check it is revalidated in the background (Changed tells the views the outcome).
 */
using SolneRel.Pro.App.Services;

namespace SolneRel.Pro.App;

public static partial class ProApp
{
    /// <summary>ライセンス（機能の可否・状態表示・登録と解除）。<see cref="StartLicense"/> が作る。</summary>
    public static LicenseService License { get; private set; } = null!;

    /// <summary>Makes the licence service from the settings and starts a due revalidation.</summary>
    public static void StartLicense()
    {
        License = new LicenseService(Settings);
        if (License.ShouldRevalidate())
            _ = License.ValidateAsync();
    }
}
