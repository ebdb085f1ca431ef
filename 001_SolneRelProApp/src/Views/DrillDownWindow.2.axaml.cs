using Avalonia.Controls;

namespace SolneRel.Pro.App.Views;

public partial class DrillDownWindow : Window
{
}
