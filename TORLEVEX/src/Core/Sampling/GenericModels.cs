/*
 * Defines a keyboard model catalogue record loaded from embedded JSON resources, plus records
 * describing a capture source and its PCM format. Load checks the model against the fixed list,
 * opens the matching embedded resource, deserializes it with SamplerJson.Options, runs Validate
 * and then confirms the deserialized Model and Edition match the request. Validate applies its
 * checks in order: schema and numbering, per-preset fields and address uniqueness, source
 * references, then bank positions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TORLEVEX.Core.Sampling;

/// <summary>Specific generic Korg models supported explicitly. Retains actual catalogues and selector commands instead of inventing models.</summary>
public sealed record ModelPack
{
    /// <summary>Supported explicit generic Korg keyboard models.</summary>
    public static readonly string[] Models = ["Pa80", "Pa300", "Pa600", "Pa700", "Pa1000", "Pa3X", "Pa4X", "Pa5X"];
    /// <summary>
    /// Validate rejects any ProgramNumberBase other than 0, so program numbers in a catalogue are
    /// zero-based.
    /// </summary>
    public int SchemaVersion { get; init; } = 1; public string Model { get; init; } = "Pa700"; public string Edition { get; init; } = "Standard";
    public string Version { get; init; } = ""; public string ResourceRevision { get; init; } = ""; public string SourceUrl { get; init; } = "";
    public string SourceSha256 { get; init; } = ""; public string Evidence { get; init; } = ""; public int ProgramNumberBase { get; init; } = 0;
    public FactoryPreset[] Presets { get; init; } = [];
    /// <summary>
    /// When Sources is null, Validate skips the source checks, but a preset naming a SourceDocument
    /// still fails unless requireSourceDocuments is false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public CatalogDocument[]? Sources { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PageMapping { get; init; }
    public static ModelPack Pa700() => Load("Pa700");
    /// <summary>Load an explicit supported model catalogue.</summary>
    public static ModelPack Load(string model)
    {
        // The array lookup is case-sensitive, so "pa700" is rejected even though "Pa700" is
        // listed.
        if (!Models.Contains(model)) throw new InvalidDataException("Unsupported keyboard model: " + model + ".");
        // For "Pa700" the resource name is TORLEVEX.Core.Sampling.Catalogs.Pa700.Standard.json; a
        // null stream becomes an exception.
        using var stream = typeof(ModelPack).Assembly.GetManifestResourceStream("TORLEVEX.Core.Sampling.Catalogs." + model + ".Standard.json") ?? throw new InvalidDataException("The installed " + model + " catalog is missing.");
        // The identity check runs after Validate, so a well-formed resource describing another
        // model is still refused.
        var pack=JsonSerializer.Deserialize<ModelPack>(stream, SamplerJson.Options)!; pack.Validate(); if(pack.Model!=model||pack.Edition!="Standard")throw new InvalidDataException("Installed catalog identity does not match the selected model."); return pack;
    }
    /// <summary>Validate SchemaVersion, program base and required fields.</summary>
    public void Validate(bool requireSourceDocuments = true)
    {        if (SchemaVersion != 1 || !Models.Contains(Model) || ProgramNumberBase != 0 || string.IsNullOrWhiteSpace(Version) || Presets.Length == 0) throw new InvalidDataException("Unsupported model pack or program numbering. MIDI addresses must be zero-based.");
        // Presets may share an Address only if every preset at it has a non-null SelectorVelocity
        // and each (Address, SelectorVelocity) pair is distinct; Msb, Lsb and Program must lie in
        // 0..127.
        if (Presets.Any(p=>string.IsNullOrWhiteSpace(p.Id)||string.IsNullOrWhiteSpace(p.Name)||string.IsNullOrWhiteSpace(p.Category)||!Enum.IsDefined(p.Kind)||new[]{p.Msb,p.Lsb,p.Program}.Any(n=>n<0||n>127)|| !PackedRomSelector.ValidPreset(p)) || Presets.Select(p=>(p.Address,p.SelectorVelocity)).Distinct().Count()!=Presets.Length || Presets.Select(p=>p.Id).Distinct().Count() != Presets.Length || Presets.GroupBy(p=>p.Address).Any(g=>g.Count()>1 && g.Any(p=>p.SelectorVelocity==null))) throw new InvalidDataException("Catalog contains invalid or duplicate identities/addresses.");
        // Each source needs a unique Id, an absolute HTTPS URL and a 64-character hexadecimal
        // hash.
        if(Sources!=null&&(Sources.Any(s=>string.IsNullOrWhiteSpace(s.Id)||string.IsNullOrWhiteSpace(s.Title)||!Uri.TryCreate(s.Url,UriKind.Absolute,out var u)||u.Scheme!=Uri.UriSchemeHttps||s.Sha256.Length!=64||s.Sha256.Any(c=>!Uri.IsHexDigit(c)))||Sources.Select(s=>s.Id).Distinct().Count()!=Sources.Length)) throw new InvalidDataException("Catalog source references must have unique IDs, HTTPS URLs and SHA256 hashes.");
        // Null BankPage or PdfPage passes; a slot must be 1..10 with a page set, and each
        // (Category, page, slot) may occur once.
        if (Presets.Any(p=>p.BankPage is <=0 || p.BankSlot is <1 or >10 || (p.BankSlot!=null&&p.BankPage==null) || (p.PdfPage is <=0) || requireSourceDocuments&&p.SourceDocument!=null&&(Sources==null||!Sources.Any(s=>s.Id==p.SourceDocument))) || Presets.Where(p=>p.BankSlot is not null).GroupBy(p=>(p.Category,p.BankPage,p.BankSlot)).Any(g=>g.Count()>1)) throw new InvalidDataException("Catalog contains invalid or duplicate bank positions or unknown source references.");
    }
}
public sealed record SourceIdentity(string Model,string Edition,string OsVersion,string CatalogVersion,string CatalogHash,string ResourceRevision,string Effects,string GainNotes);
/// <summary>
/// BlockAlign is bytes per frame: 2 channels × 24 bits / 8 = 6.
/// </summary>
public sealed record CaptureFormat(int SampleRate=48000,int Bits=24,int Channels=2){public int BlockAlign=>Channels*Bits/8;public void Validate(){if(SampleRate is not(44100 or 48000 or 88200 or 96000)||Bits is not(16 or 24)||Channels!=2)throw new InvalidDataException("Choose a supported stereo PCM format (16 or 24 bit).");}}
