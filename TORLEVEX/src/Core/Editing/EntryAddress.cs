namespace TORLEVEX.Core.Editing;

/// <summary>
/// Identifies one entry of a SET bank: the bank file and its slot.
/// </summary>
public sealed record EntryAddress(string BankFile, int Slot);
