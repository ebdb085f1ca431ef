/*
 * Defines the TOML format error, which carries a line number, and the record for one parsed header
 * or key-value.
 */
using System;
using System.Collections.Generic;

namespace SolneRel.Pro.Core;

/// <summary>TOML の書式誤り（行番号つき）。</summary>
public sealed class TomlFormatException : FormatException
{
    public int Line { get; }
}

/// <summary>TOML の 1 定義（テーブルのヘッダー、またはキー=値）。</summary>
public sealed record TomlDef(IReadOnlyList<string> Path, bool IsHeader, string HeaderRaw, string? Value, int Line);
