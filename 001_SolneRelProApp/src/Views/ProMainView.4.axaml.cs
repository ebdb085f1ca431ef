using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SolneRel.Pro.App.ViewModels;
using SolneRel.Localization;
using Avalonia.Threading;
using SolneRel.Text;
using Avalonia.Platform.Storage;
using Avalonia.Platform;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView : UserControl
{
    /// <summary>用户在保存对话框中的选择。</summary>
    private enum SaveChoice { Save, Discard, Cancel }
}
