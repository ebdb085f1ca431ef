/*
 * {loc:Localize Key} in markup, or new LocalizeExtension("Key") in code: the text of a key in the
 * shared string table. For a property of a control it gives a binding to the table, so the text
 * follows a change of language; anywhere else (no target, or not a property) the current text.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace SolneRel.Localization;

public sealed class LocalizeExtension : MarkupExtension
{
    public LocalizeExtension() { }

    public LocalizeExtension(string key) => Key = key;

    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var target = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
        if (target?.TargetProperty is AvaloniaProperty)
        {
            // Bound to the culture, so each change of language reads the key's text again.
            string key = Key;
            return new Binding(nameof(Localizer.Culture))
            {
                Source = Localizer.Instance,
                Mode = BindingMode.OneWay,
                Converter = new FuncValueConverter<object?, string>(_ => Localizer.Instance[key]),
            };
        }
        return Localizer.Instance[Key];
    }
}
