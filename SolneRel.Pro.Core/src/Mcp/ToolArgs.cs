/*
 * Reads a tool's JSON arguments with strict checks. The constructor rejects any name outside the
 * known list. Each typed getter returns null or false when the argument is absent or JSON null,
 * but throws on a wrong type or an out-of-range value. Failures are ToolRefusedException values
 * whose message starts with the place where the tool was called.
 */
using System.Text.Json.Nodes;

namespace SolneRel.Pro.Core.Mcp;

/// <summary>
/// 道具の引数を窓口で受け取る。知らぬ引数・違う型・範囲外は黙って捨てず、一件目で止める。
/// </summary>
public sealed class ToolArgs
{
    private readonly JsonObject _o;
    private readonly string _where;

    /// <summary>知らない引数は止める。呼んだ人の綴り違いに既定値で黙って進むのが不安定の入口。</summary>
    public ToolArgs(JsonObject o, string where, params string[] known)
    {
        _o = o;
        _where = where;
        foreach (var kv in o)
        {
            if (!known.Contains(kv.Key))
                throw Invalid($"知らない引数です: {kv.Key}（使えるのは {string.Join("・", known)}）");
        }
    }

    /// <summary>
    /// Builds the exception without throwing it, so each call site throws it itself.
    /// </summary>
    public ToolRefusedException Invalid(string message) => new("invalid_input", $"{_where}: {message}");

    public bool Has(string name) => _o[name] is not null;

    /// <summary>文字列引数。無ければ null。型違いは止める。</summary>
    public string? Str(string name)
    {
        if (_o[name] is null)
            return null;
        return (_o[name] is JsonValue jv && jv.TryGetValue<string>(out var s)) ? s : throw Invalid($"{name} は文字列で渡してください");
    }

    public string Required(string name)
    {
        var s = Str(name);
        // Null and an empty string both count as missing and give missing_parameters naming the
        // argument.
        if (s is null or { Length: 0 })
            throw new ToolRefusedException("missing_parameters", $"{_where}: {name} が要ります", [name]);
        return s;
    }

    public bool Bool(string name)
    {
        if (_o[name] is null)
            return false;
        return (_o[name] is JsonValue jv && jv.TryGetValue<bool>(out var b)) ? b : throw Invalid($"{name} は true か false で渡してください");
    }

    public int? Int(string name, int min, int max)
    {
        if (_o[name] is null)
            return null;
        // The value is read as a double, so 3.0 passes as 3 while 3.5 fails; both bounds are
        // inclusive.
        if (_o[name] is JsonValue jv && jv.TryGetValue<double>(out var d) && d == Math.Floor(d) && d >= min && d <= max)
            return (int)d;
        throw Invalid($"{name} は {min}〜{max} の整数で渡してください");
    }

    /// <summary>配列の引数。無ければ null。型違いは止める(黙って 1 件に見せない)。</summary>
    public JsonArray? Array(string name)
    {
        if (_o[name] is null)
            return null;
        return _o[name] as JsonArray ?? throw Invalid($"{name} は配列で渡してください");
    }

    public IReadOnlyList<string>? Strings(string name)
    {
        var arr = Array(name);
        if (arr is null)
            return null;
        var list = new List<string>();
        foreach (var node in arr)
        {
            // Every element must be a non-empty string; one bad element rejects the whole array,
            // while an empty array gives an empty list.
            if (node is not JsonValue jv || !jv.TryGetValue<string>(out var s) || s.Length <= 0)
                throw Invalid($"{name} は文字列の配列で渡してください");
            list.Add(s);
        }
        return list;
    }
}
