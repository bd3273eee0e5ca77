namespace TORLEVEX.Engine;

/// <summary>One kind of SET the keyboard can hold, as the New dialog lists them.</summary>
public sealed record NewSetKind(string Title, string Extension, bool Available, string Note);
