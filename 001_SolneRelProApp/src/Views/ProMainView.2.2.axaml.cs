using System;
using System.Collections.Concurrent;
using System.Threading.Channels;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SolneRel.Core;
using SolneRel.Editor;
using SolneRel.Editor.Config;
using SolneRel.Editor.Core;
using SolneRel.Editor.Filtering;
using SolneRel.Editor.Highlighting;
using SolneRel.Controls;
using SolneRel.Pro.App.Controls;
using SolneRel.Pro.App.ViewModels;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Actions;
using SolneRel.SearchGraph;
using AvIcon = Avalonia.Controls.Image;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView : UserControl
{
    /// <summary>
    /// Read once when the type is first used, so changing the variable needs a restart; only the
    /// exact value "1" enables it, "true" or unset do not.
    /// </summary>
    private static readonly bool _logProgress =
        (Environment.GetEnvironmentVariable("UVP_LOG_PROGRESS") ?? "") == "1";
}
