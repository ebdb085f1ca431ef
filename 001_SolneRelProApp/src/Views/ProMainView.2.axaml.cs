using PowerRegex = SolneRel.Core.RegexService;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolneRel.Pro.App.Controls;
using SolneRel.Pro.App.Editing;
using SolneRel.Pro.Core;
using SolneRel.Core;
using SolneRel.Controls;
using System.Text.Json;
using System.Buffers;
using System.Net.Http;
using TextRef = Avalonia.Media.FormattedText;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Concurrent;
using System.Buffers;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView : UserControl
{
 // Gated by env UVP_LOG_PROGRESS=1 so default output stays quiet.
 static readonly bool _logProgress =
  System.Environment.GetEnvironmentVariable("UVP_LOG_PROGRESS")=="1";
}
