using System;
using Avalonia.Controls;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView : UserControl
{
    // Gated by env UVP_LOG_PROGRESS=1 so default output stays quiet.
    /// <summary>
    /// Read once when the type is first used, so changing the variable needs a restart; only the
    /// exact value "1" enables it, "true" or unset do not.
    /// </summary>
    private static readonly bool _logProgress =
        (Environment.GetEnvironmentVariable("UVP_LOG_PROGRESS") ?? "") == "1";
}
