/*
 * One row pairing an address and a name with a count.
 */
namespace TORLEVEX.Desktop;

public sealed record UsageRow(string Address, string Name, int Count);
