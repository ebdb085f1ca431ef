namespace SolneRel.Editor.Core;

/// <summary>一括編集の進み具合 (済んだ件数と全件数)。</summary>
public readonly record struct EditProgress(int Done, int Total);
