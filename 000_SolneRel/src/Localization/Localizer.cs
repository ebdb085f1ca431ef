/*
 * The shared string table of the program. Each part adds its English and Japanese resource
 * tables; a key is looked up in the tables of the current culture, newest first, and a key that no
 * table holds comes back as itself. Changing Culture tells every binding to read its text again.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace SolneRel.Localization;

/// <summary>言語切り替えに追従する文字列表。Pro 側はリソースを <see cref="AddResources"/> で足す。</summary>
public sealed class Localizer : INotifyPropertyChanged
{
    public static Localizer Instance { get; } = new();

    private readonly List<(ResourceManager En, ResourceManager Ja)> _tables = new();
    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The UI culture; "ja" picks the Japanese tables, anything else the English ones.</summary>
    public CultureInfo Culture
    {
        get => _culture;
        set
        {
            if (Equals(_culture, value)) return;
            _culture = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
            // "Item[]" makes indexer bindings read every key again.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    public bool IsJapanese => _culture.TwoLetterISOLanguageName == "ja";

    /// <summary>Adds one English and one Japanese table; later tables win over earlier ones.</summary>
    public void AddResources(ResourceManager en, ResourceManager ja)
    {
        lock (_tables) _tables.Add((en, ja));
    }

    /// <summary>The text of <paramref name="key"/> in the current language, or the key itself.</summary>
    public string this[string key]
    {
        get
        {
            lock (_tables)
            {
                for (int i = _tables.Count - 1; i >= 0; i--)
                {
                    var table = IsJapanese ? _tables[i].Ja : _tables[i].En;
                    string? text = TryGet(table, key) ?? (IsJapanese ? TryGet(_tables[i].En, key) : null);
                    if (text != null) return text;
                }
            }
            return key;
        }
    }

    /// <summary>The text of <paramref name="key"/> with its {0}, {1}… filled in.</summary>
    public string Format(string key, params object[] args) =>
        string.Format(_culture, this[key], args);

    private static string? TryGet(ResourceManager table, string key)
    {
        try { return table.GetString(key, CultureInfo.InvariantCulture); }
        catch (MissingManifestResourceException) { return null; }
    }
}
