namespace TORLEVEX.App.Sampling;

/// <summary>The keyboard model a recorded ROM catalog belongs to; its name is stored in the catalog.</summary>
public enum PascalModel
{
    Pa700
}

/// <summary>The factory edition a recorded ROM catalog belongs to; its name is stored in the catalog.</summary>
public enum PSeriesEdition
{
    Standard
}
