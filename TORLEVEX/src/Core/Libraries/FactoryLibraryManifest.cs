/*
 * Defines and checks the JSON metadata for downloadable factory sound libraries: a manifest gives
 * one model's files with relative path, size, SHA-256 and source URL, and a catalog either embeds
 * such manifests or, in schema 2, lists them by URL and hash. Each Validate throws
 * InvalidDataException at the first broken rule and reuses the static URL and path checks.
 * Identity is a content hash that ignores Name and URLs.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace TORLEVEX.Core.Libraries;
public sealed record LibraryFile(string Path, long Bytes, string Sha256, string Url);
public sealed record FactoryLibraryManifest(int SchemaVersion, string Model, string Version, string Name, LibraryFile[] Files) {
    public static readonly string[] Models={"Pa800","Pa300","Pa600","Pa700","Pa1000","Pa3X","Pa4X","Pa5X"};
    public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web) { WriteIndented=true };
    /// <summary>
    /// Checked addition throws OverflowException if the sizes pass long.MaxValue; Validate reads
    /// this property at its end to force that check.
    /// </summary>
    [JsonIgnore] public long Bytes=>Files.Aggregate(0L,(sum,f)=>checked(sum+f.Bytes));
    /// <summary>
    /// Hashes only schema, model, version and each file's path, size and upper-cased checksum,
    /// sorted ordinally by path, so reordering files, renaming the library or moving URLs keep it
    /// unchanged, while changing the Json options changes every identity.
    /// </summary>
    [JsonIgnore] public string Identity=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{SchemaVersion,Model,Version,Files=Files.OrderBy(f=>f.Path,StringComparer.Ordinal).Select(f=>new{f.Path,f.Bytes,Sha256=f.Sha256.ToUpperInvariant()})},Json))));
    /// <summary>
    /// Duplicate paths are matched case-insensitively. The last loop rejects a file that is also
    /// another path's directory: for "kit/a.wav" it checks whether "kit" is listed.
    /// </summary>
    public void Validate(){if(SchemaVersion!=1||!Models.Contains(Model)||!Regex.IsMatch(Version??"","^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$")||string.IsNullOrWhiteSpace(Name))throw new InvalidDataException("Unsupported library model, version or schema.");if(Files is not{Length:>0}||Files.Length>200000)throw new InvalidDataException("Invalid library file list.");var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in Files){if(f==null)throw new InvalidDataException("Null library file.");ValidateRelative(f.Path);if(f.Path.Equals("library-manifest.json",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Reserved library metadata path.");if(!paths.Add(f.Path)||f.Bytes<1||!Regex.IsMatch(f.Sha256??"","^[a-fA-F0-9]{64}$"))throw new InvalidDataException("Duplicate path, invalid size or checksum.");ValidateUrl(new Uri(f.Url,UriKind.Absolute));}if(!paths.Contains("mapping.json"))throw new InvalidDataException("Library has no sound mapping.");foreach(var path in paths){int i=path.IndexOf('/');while(i>=0){if(paths.Contains(path[..i]))throw new InvalidDataException("Conflicting file and directory paths.");i=path.IndexOf('/',i+1);}}_=Bytes;}
    public static void ValidateUrl(Uri uri){if(!uri.IsAbsoluteUri||uri.UserInfo.Length!=0||uri.Fragment.Length!=0||(uri.Scheme!="https"&&(uri.Scheme!="http"||!uri.IsLoopback)))throw new InvalidDataException("Library URLs must use HTTPS (HTTP is allowed only for local testing).");}
    /// <summary>
    /// Rejecting a leading dot also covers "." and ".."; device names are matched before the first
    /// dot, so "nul.wav" and "Com1" both fail.
    /// </summary>
    public static void ValidateRelative(string path){if(string.IsNullOrEmpty(path)||path.Length>220||path.Contains('\\'))throw new InvalidDataException("Unsafe library path.");foreach(var p in path.Split('/')){if(p.Length==0||p==".."||p=="."||p.StartsWith('.')||p.EndsWith(' ')||p.EndsWith('.')||p.Any(c=>c<32||"<>:\"|?*".Contains(c))||Regex.IsMatch(p.Split('.')[0],"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$",RegexOptions.IgnoreCase))throw new InvalidDataException("Unsafe library path.");}}
}
public sealed record FactoryLibraryListing(string Model,string Version,string Name,long Bytes,int FileCount,string ManifestUrl,string ManifestSha256);
public sealed record FactoryCatalog(int SchemaVersion, FactoryLibraryManifest[] Libraries, FactoryLibraryListing[]? Listings=null) {
    /// <summary>
    /// Schema 1 embeds full manifests; schema 2 must embed none and instead list each model once,
    /// checking only its URL, hash and counts here.
    /// </summary>
    public void Validate(){if(SchemaVersion is not(1 or 2)||Libraries == null||Libraries.Length>8)throw new InvalidDataException("Unsupported factory catalog.");if(SchemaVersion==2){if(Libraries.Length!=0||Listings==null||Listings.Length>8||Listings.Select(m=>m.Model).Distinct().Count()!=Listings.Length)throw new InvalidDataException("Invalid model index.");foreach(var listing in Listings){if(!FactoryLibraryManifest.Models.Contains(listing.Model)||listing.Bytes<1||listing.FileCount<1||listing.FileCount>200000||!Regex.IsMatch(listing.ManifestSha256??"","^[a-fA-F0-9]{64}$"))throw new InvalidDataException("Invalid model listing.");FactoryLibraryManifest.ValidateUrl(new Uri(listing.ManifestUrl,UriKind.Absolute));}}foreach(var l in Libraries)l.Validate();if(Libraries.Select(m=>m.Model).Distinct().Count()!=Libraries.Length)throw new InvalidDataException("Catalog must have one current version per model.");}
}
