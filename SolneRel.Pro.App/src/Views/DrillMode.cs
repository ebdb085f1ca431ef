/*
 * Declares the two exploration modes; DrillDown, as value zero, is the default.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolneRel.Pro.Core;

namespace SolneRel.Pro.App.Views;

public enum DrillMode { DrillDown, Sequence }
