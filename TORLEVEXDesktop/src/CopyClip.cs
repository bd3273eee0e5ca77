using TORLEVEX.Core.Catalog;

namespace TORLEVEX.Desktop;

/// <summary>
/// The copy clip: a captured <see cref="Root"/>, its <see cref="Category"/>, its
/// <paramref name="BankRel"/>, and the names at the picked <see cref="Slots"/>.
/// </summary>
public sealed record CopyClip(string Root, SetCategory Category, string BankRel,
    IReadOnlyList<int> Slots, IReadOnlyList<string> Names);
