using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// The serial number the user types. Four groups of four characters follow the
/// fixed prefix; the last group ("check") is derived from the first twelve.
/// A mistyped character therefore fails already on the local check.
/// </summary>
public static class SerialNumber
{
   /// <summary>What an empty input field shows.</summary>
   public const string Placeholder = "TORLEVEX-XXXX-XXXX-XXXX-XXXX";

   /// <summary>The 32 characters which may appear inside the groups: digits 2–9 and letters without I and O.</summary>
   public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

   private const int BodyLength = 12;
   private const int CheckLength = 4;

   /// <summary>The fixed prefix with its dash, in front of the four groups.</summary>
   private const string Prefix = "TORLEVEX-";

   /// <summary>
   /// Cleans what was typed: blanks, dashes and case. Input which does not have
   /// the length of a serial number is returned trimmed and in upper case.
   /// </summary>
   public static string Normalize(string? input)
   {
      // Blanks and dashes may appear anywhere, so "abcd efgh-…" and "ABCDEFGH…" give the same
      // result.
      var chars = (input ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-')
        .ToArray();
      var body = new string(chars).ToUpperInvariant();

      if (body.Length == Prefix.Length - 1 + BodyLength + CheckLength && body.StartsWith("TORLEVEX", StringComparison.Ordinal))
      {
         body = body[(Prefix.Length - 1)..];
      }

      if (body.Length != BodyLength + CheckLength)
      {
         // not a serial number: returned as typed, only trimmed and in upper case
         return (input ?? "").Trim().ToUpperInvariant();
      }

      // Sixteen characters are grouped four by four behind the prefix. The alphabet is not checked
      // here; IsValid does that.
      return $"TORLEVEX-{body[..4]}-{body.Substring(4, 4)}-{body.Substring(8, 4)}-{body.Substring(BodyLength, CheckLength)}";
   }

   public static bool IsValid(string? input)
   {
      var number = Normalize(input);
      if (number.Length != Prefix.Length + (BodyLength + CheckLength) + 3
         || !number.StartsWith("TORLEVEX-", StringComparison.Ordinal))
      {
         return false;
      }

      var raw = number[Prefix.Length..].Replace("-", "");
      // Any character outside the alphabet, such as I, O, 0 or 1, fails here before any hash is
      // computed.
      if (raw.Length != BodyLength + CheckLength || raw.Any(c => !Alphabet.Contains(c)))
      {
         return false;
      }

      var body = raw[..BodyLength];
      return CheckGroup(body) == raw[BodyLength..];
   }

   /// <summary>The last four characters for a body.</summary>
   public static string CheckGroup(string body)
   {
      // The prefix is hashed together with the body, so the same twelve characters under another
      // prefix give another check group.
      var hash = SHA256.HashData(Encoding.ASCII.GetBytes("TORLEVEX-" + body));
      // The first three hash bytes form a 24-bit number.
      var value = (hash[0] << 16) | (hash[1] << 8) | hash[2];
      var chars = new char[CheckLength];
      for (var i = 0; i < CheckLength; i++)
      {
         // This takes 5-bit slices starting at bits 19, 14, 9 and 4, leaving the lowest four bits
         // unused. A value of 0xFFFFFF gives index 31 each time, which is "ZZZZ".
         chars[i] = Alphabet[(value >> (19 - 5 * i)) & 0x1F];
      }

      return new string(chars);
   }
}

/// <summary>The result of an activation attempt.</summary>
/// <param name="Ok"><c>true</c> when a token arrived.</param>
/// <param name="Token">The token, or <c>null</c>.</param>
/// <param name="ErrorCode">Machine-readable code of the server, or <c>null</c>.</param>
/// <param name="Message">Text for the user, in either case.</param>
/// <param name="Offline">The program could not reach the server at all.</param>
public sealed record ActivationResult(bool Ok, string? Token, string? ErrorCode, string Message,
  bool Offline = false)
{
  /// <summary>
  /// A failure without a server code prints as ": " followed by the message.
  /// </summary>
  public override string ToString() => Ok ? "Activated" : $"{ErrorCode}: {Message}";
}
