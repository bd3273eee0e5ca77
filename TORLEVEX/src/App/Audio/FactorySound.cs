namespace TORLEVEX.App.Audio;

/// <summary>A factory sound of a model at its bank select and program address.</summary>
public sealed record FactorySound(string Model, int Msb, int Lsb, int Program, string Name, string Category);
