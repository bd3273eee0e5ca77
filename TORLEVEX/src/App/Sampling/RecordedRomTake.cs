/*
 * Identifies one recorded root note's take by its archive, receipt file and SHA-256 hash.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace TORLEVEX.App.Sampling;

public sealed record RecordedRomTake(int Note, string Archive, string ReceiptFile, string Sha256);
