/*
 * Grades the dependencies of style and sound entries against one dependency graph built over the
 * whole SET folder. Build gathers the graph, the user bank map and the RAM.KMP check; the
 * constructor indexes edges by source node. For then turns each outgoing edge of an entry into an
 * Ok, Unknown or Missing line, and caches the result per node id.
 */
using System.IO;
using TORLEVEX.Core.Format;
using TORLEVEX.Core.Format.Graph;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Catalog;

/// <summary>Zdravotní profil celého SETu — graf závislostí nad celou složkou (sety jsou propletené).</summary>
public sealed class SetHealth
{
    /// <summary>
    /// Outgoing edges keyed by source node id, kept in the order the graph lists them; filled only
    /// by the constructor.
    /// </summary>
    private readonly Dictionary<string, List<DependencyEdge>> _out = new(StringComparer.Ordinal);
    private readonly Dictionary<string, EntryHealth> _cache = new(StringComparer.Ordinal);

    private SetHealth(DependencyGraph graph, UserBankMap map, bool hasKmp)
    {
        Graph = graph;
        BankMap = map;
        HasKmp = hasKmp;
        foreach (DependencyEdge e in graph.Edges)
        {
            if (!_out.TryGetValue(e.From, out List<DependencyEdge>? list))
            {
                _out[e.From] = list = new List<DependencyEdge>();
            }
            list.Add(e);
        }
    }

    public DependencyGraph Graph { get; }
    public UserBankMap BankMap { get; }
    public bool HasKmp { get; }

    public bool IsPa800SoundLayout => BankMap.Layout == SoundBankLayout.Pa800;

    public static SetHealth Build(SetCatalog catalog)
    {
        var graph = SetDependencyGraphBuilder.Build(catalog.RootPath, EvidenceLevel.Verified);
        var map = UserBankMap.For(catalog.RootPath);
        // Only the presence of MULTISMP/RAM.KMP is checked; Classify uses it to turn missing KMP:
        // and DRUM: targets into Unknown.
        bool hasKmp = File.Exists(Path.Combine(catalog.RootPath, "MULTISMP", "RAM.KMP"));
        return new SetHealth(graph, map, hasKmp);
    }

    /// <summary>
    /// Only styles and sounds get ids, and sound ids upper-case the bank file name, e.g. bank Ab at
    /// slot 5 gives PCG:AB#5; other categories yield an empty string.
    /// </summary>
    public static string NodeId(SetCategory category, CatalogBank bank, int slot) => category switch
    {
        SetCategory.Style => $"STY:{bank.FileName}#{slot}",
        SetCategory.Sound => $"PCG:{bank.FileName.ToUpperInvariant()}#{slot}",
        _ => string.Empty,
    };

    public EntryHealth For(SetCategory category, CatalogBank bank, int slot)
    {
        string id = NodeId(category, bank, slot);
        // Pad and Performance entries, and ids the graph lacks, return the shared NotChecked
        // marker without being cached.
        if (id.Length == 0 || !Graph.TryGetNode(id, out _))
        {
            return EntryHealth.NotChecked;
        }
        if (_cache.TryGetValue(id, out EntryHealth cached))
        {
            return cached;
        }

        List<HealthLine> lines = new();
        foreach (DependencyEdge edge in Edges(id))
        {
            HealthLine line = Classify(edge);
            // A Missing result on a relation starting with STS is softened to Unknown, since the
            // user-bank mapping is not checked for those tracks.
            bool isSts = edge.Relation.StartsWith("STS", StringComparison.Ordinal);
            if (isSts && line.Status == HealthStatus.Missing)
            {
                line = line with {Status = HealthStatus.Unknown, Note = "STS track: user-bank mapping not verified for STS"};
            }
            lines.Add(line);

            // Pod-uzel s vlastními závislostmi (zvuk z uživatelského banku): jeho problémové závislosti patří tomuto uzlu
            // a seskupí se do statických řádků (bez interaktivního rozbalování).
            if (category == SetCategory.Style && edge.To is not null && edge.To.StartsWith("PCG:", StringComparison.Ordinal)
                && Graph.TryGetNode(edge.To, out DependencyNode? bankNode) && bankNode.Present)
            {
                // Only the Missing and Unknown lines of the sound node's own edges are kept; Ok
                // ones add nothing.
                IEnumerable<HealthLine> nested = Edges(edge.To).Select(Classify)
                    .Where(l => l.Status is HealthStatus.Missing or HealthStatus.Unknown);
                // After this downgrade, Missing and Unknown lines with the same relation fall into
                // one group.
                if (!BankMap.IsKnownLayout || isSts)
                {
                    // neznámý layout / STS = nelze ověřit; stejné problémy → 1 agregovaný řádek
                    nested = nested.Select(l => l with {Status = HealthStatus.Unknown});
                }
                // Each (status, relation) pair becomes one line: a single member shows its own
                // target, several show a count, e.g. three lines with relation "uses sample" give
                // "3 × sample"; the note comes from the first member.
                foreach (IGrouping<(HealthStatus Status, string Relation), HealthLine> group
                    in nested.GroupBy(l => (l.Status, l.Relation)))
                {
                    int count = group.Count();
                    string what = group.Key.Relation.Replace("uses ", "");
                    lines.Add(new HealthLine(edge.Relation + " → " + bankNode.Label,
                        count == 1 ? group.First().Target : $"{count} × {what}",
                        group.Key.Status, group.First().Note));
                }
            }
        }

        // The worst line decides: any Missing wins over any Unknown, and no lines at all counts as
        // Ok.
        HealthStatus worst = lines.Count == 0 ? HealthStatus.Ok
            : lines.Any(l => l.Status == HealthStatus.Missing) ? HealthStatus.Missing
            : lines.Any(l => l.Status == HealthStatus.Unknown) ? HealthStatus.Unknown
            : HealthStatus.Ok;
        EntryHealth health = new(worst, lines);
        _cache[id] = health;
        return health;
    }

    private IEnumerable<DependencyEdge> Edges(string id)
    {
        return _out.TryGetValue(id, out List<DependencyEdge>? list) ? list : Enumerable.Empty<DependencyEdge>();
    }

    private HealthLine Classify(DependencyEdge edge)
    {
        // An edge with no target cannot be looked up; it is Missing only on the Pa800 layout when
        // its note names program block type 07, otherwise Unknown with the edge's note.
        if (edge.To is null)
        {
            // Programový blok typu 07 na layoutu Pa800 — keyboard ho hlásí Remap a hraje ticho;
            // u jiného layoutu zůstává neověřený.
            if (BankMap.Layout == SoundBankLayout.Pa800 && edge.Note.Contains("program block type 07", StringComparison.Ordinal))
            {
                return new HealthLine(edge.Relation, "?", HealthStatus.Missing, "incompatible sound format (keyboard shows Remap, silent)");
            }
            return new HealthLine(edge.Relation, "?", HealthStatus.Unknown, edge.Note);
        }
        Graph.TryGetNode(edge.To, out DependencyNode? node);
        string target = node is null ? edge.To : node.Label + " [" + edge.To + "]";
        // A target the graph does not know is reported as Ok, just like a present one.
        if (node is null || node.Present)
        {
            return new HealthLine(edge.Relation, target, HealthStatus.Ok, edge.Note);
        }

        // Chybějící cíl z PCG, jehož bank není v SET → klávesnice si ponechá své současné zvuky.
        if (edge.To.StartsWith("PCG:", StringComparison.Ordinal))
        {
            // Takes the bank file name between the PCG: prefix and the #, e.g. PCG:AB#5 gives AB.
            string bankFile = edge.To[4..edge.To.IndexOf('#')];
            if (!BankMap.Contains(bankFile))
            {
                return new HealthLine(edge.Relation, target, HealthStatus.Unknown, "bank " + Path.GetFileNameWithoutExtension(bankFile) + " is not in this SET (the keyboard keeps its current sounds)");
            }
            // A bank that is in the SET and on a known layout falls through to Missing.
            if (!BankMap.IsKnownLayout)
            {
                return new HealthLine(edge.Relation, target, HealthStatus.Unknown, "bank mapping for this model is not verified");
            }
        }
        else if (!HasKmp && (edge.To.StartsWith("KMP:", StringComparison.Ordinal) || edge.To.StartsWith("DRUM:", StringComparison.Ordinal)))
        {
            return new HealthLine(edge.Relation, target, HealthStatus.Unknown, "the SET has no RAM.KMP (the keyboard keeps its current samples)");
        }
        return new HealthLine(edge.Relation, target, HealthStatus.Missing, edge.Note);
    }
}
