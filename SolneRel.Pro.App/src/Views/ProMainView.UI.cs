/*
 * Builds in code the Avalonia controls that display predefined entries: a list row with a name and
 * a right-docked delete button, and a two-line name-and-category item that is also reused for the
 * selected-item display. Text binds to PredefinedName and PredefinedCategory on each row's data
 * context, and colours come from theme resources. The delete tooltip is localized by calling
 * LocalizeExtension's ProvideValue outside XAML through a small service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SolneRel.Localization;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView
{
    private Control BuildPredefinedRowTemplate()
    {
        var row = new DockPanel { LastChildFill = true };

        var deleteButton = new Button
        {
            Content = "×",
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(10, 0, 0, 0)
        };
        // The button is docked right and added before the name so that LastChildFill gives the
        // remaining width to the name, which must stay the last child.
        DockPanel.SetDock(deleteButton, Dock.Right);
        ApplyLocalized(deleteButton, ToolTip.TipProperty, "PredefinedDeleteTip");
        deleteButton.Click += OnPredefinedDeleteClick;
        row.Children.Add(deleteButton);

        var nameText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        nameText.Bind(TextBlock.TextProperty, new Binding("PredefinedName"));
        // Binding to the resource observable keeps the colour in step when the Uv_Text resource
        // changes, instead of reading it once.
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("Uv_Text"));
        row.Children.Add(nameText);

        return row;
    }

    private Control BuildPredefinedItemTemplate()
    {
        var panel = new StackPanel
        {
            Spacing = 0,
            Margin = new Thickness(2, 2, 2, 2)
        };

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("PredefinedName"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("Uv_Text"));
        panel.Children.Add(nameText);

        var categoryText = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        categoryText.Bind(TextBlock.TextProperty, new Binding("PredefinedCategory"));
        categoryText.Bind(TextBlock.ForegroundProperty, categoryText.GetResourceObservable("Uv_888888"));
        panel.Children.Add(categoryText);

        return panel;
    }

    private Control BuildPredefinedSelectionTemplate()
    {
        // The selection box reuses the dropdown item layout, so both show name and category alike.
        return BuildPredefinedItemTemplate();
    }

    private static void ApplyLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new LocalizeExtension(key).ProvideValue(new LocalizeTarget(target, property));
        // The extension may return a binding, which must be attached with Bind to stay live, or a
        // plain value, which is set once.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private sealed class LocalizeTarget : IServiceProvider, IProvideValueTarget
    {
        public LocalizeTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType)
        {
            // Only IProvideValueTarget is served; any other service request yields null.
            return serviceType == typeof(IProvideValueTarget) ? this : null;
        }
    }

    private enum SaveChoice
    {
        Save,
        Discard,
        Cancel
    }
}
