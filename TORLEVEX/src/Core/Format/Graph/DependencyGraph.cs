using System.Diagnostics.CodeAnalysis;

namespace TORLEVEX.Core.Format.Graph;

/// <summary>One thing in a SET's dependency graph: a style, a sound program, a multisample, a sample.</summary>
/// <param name="IsRealized">False for a placeholder of something the SET refers to but does not hold.</param>
public sealed record DependencyNode(string Id, DependencyNodeType Type, string Label, string Location, bool IsRealized = true)
{
    /// <summary>True when the SET (or the keyboard's ROM) holds what the node stands for.</summary>
    public bool Present => IsRealized;
}

/// <summary>A reference from one node to another; <paramref name="To"/> is null when the target could not be resolved.</summary>
public sealed record DependencyEdge(string From, string? To, string Relation, EvidenceLevel Evidence,
    double Confidence, string Source, string Note = "");

/// <summary>The nodes and edges <see cref="SetDependencyGraphBuilder"/> reads from a SET, with the problems met on the way.</summary>
public sealed class DependencyGraph
{
    private readonly Dictionary<string, DependencyNode> _nodes = new(StringComparer.Ordinal);
    private readonly List<DependencyEdge> _edges = new();

    /// <summary>Problems with single files; the graph still holds what could be read.</summary>
    public List<string> Issues { get; } = new();

    /// <summary>Edges in the order they were added.</summary>
    public IReadOnlyList<DependencyEdge> Edges => _edges;

    /// <summary>Adds a node; a node whose id is already there is kept and the new one ignored.</summary>
    public void AddNode(DependencyNode node) => _nodes.TryAdd(node.Id, node);

    /// <summary>Adds an edge after the others.</summary>
    public void AddEdge(DependencyEdge edge) => _edges.Add(edge);

    /// <summary>Looks a node up by id.</summary>
    public bool TryGetNode(string id, [NotNullWhen(true)] out DependencyNode? node) => _nodes.TryGetValue(id, out node);
}
