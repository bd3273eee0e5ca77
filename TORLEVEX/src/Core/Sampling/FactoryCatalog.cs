using System.Text.Json;
using System.Text.Json.Serialization;

namespace TORLEVEX.Core.Sampling;

/// <summary>One piece of factory content offered by the sampler: a bank MSB/LSB
/// and program number, the kind of item it is, and the manual page that
/// documents it.</summary>
/// <param name="Id">Stable identifier, unique within the catalogue.</param>
/// <param name="Name">Display name.</param>
/// <param name="Category">Display grouping, e.g. "Drum kit", "Ambience".</param>
/// <param name="Msb">Bank select MSB (CC#0), 0-127.</param>
/// <param name="Lsb">Bank select LSB (CC#32), 0-127.</param>
/// <param name="Program">Program Change number, 0-127.</param>
/// <param name="Kind">Preset or non-preset, asserted from the manual's tables.</param>
/// <param name="ManualPage">Page in the manual the player is sent to.</param>
public sealed record FactoryPreset(
    string Id,
    string Name,
    string Category,
    int Msb,
    int Lsb,
    int Program,
    PresetKind Kind,
    int ManualPage)
{
    /// <summary>The selector's MIDI velocity that triggers this row's zone. Null when
    /// the row has no selector velocity.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SelectorVelocity { get; init; }

    /// <summary>True for every kind other than a plain preset.</summary>
    public bool OneShot => Kind != PresetKind.Melodic;

    /// <summary>The bank-select address as the operator reads it, MSB/LSB/PROGRAM.</summary>
    public string Address => $"{Msb}/{Lsb}/{Program}";

    /// <summary>The page of the bank grid that shows the item. Null on a row the manual
    /// does not place in the grid.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BankPage { get; init; }

    /// <summary>See <see cref="BankPage"/>: the slot within that page.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BankSlot { get; init; }

    /// <summary>Free text saying where the item physically resides when its vendor page
    /// is not the place it is stored, e.g. "Bank 6, Page 8, User 1". Null when the
    /// vendor page IS the location.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LocationNote { get; init; }

    /// <summary>The label the manual gives the item in its tables, when it gives one.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ManualPageLabel { get; init; }

    /// <summary>The document the item sits in. Null for rows with no manual page.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceDocument { get; init; }

    /// <summary>The 1-based PDF page the manual sends the player to. Null on a row with
    /// no manual page.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PdfPage { get; init; }
}

/// <summary>A manual document the catalogue is read from, with its content hash.</summary>
/// <param name="Id">Stable identifier, unique within CatalogDocuments.</param>
/// <param name="Title">Human-readable document title.</param>
/// <param name="Url">Source URL the catalogue rows were read from.</param>
/// <param name="Sha256">SHA-256 of the PDF the rows were curated from.</param>
public sealed record CatalogDocument(string Id, string Title, string Url, string Sha256);
