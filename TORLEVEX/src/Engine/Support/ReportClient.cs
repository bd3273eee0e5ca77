using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TORLEVEX.Engine.Support;

/// <summary>The text the user wrote for the problem report.</summary>
/// <param name="Email">The address the support staff answers to.</param>
/// <param name="Message">The problem description.</param>
/// <param name="AttachLog">Whether the log file travels with the report.</param>
public sealed record ProblemReport(
   string Email,
   string Message,
   bool AttachLog,
   IReadOnlyList<ReportAttachment>? Attachments = null);

/// <summary>One file that goes with a problem report.</summary>
/// <param name="Name">The file name, without the folder.</param>
/// <param name="Data">The raw bytes as they are on the disk.</param>
public sealed record ReportAttachment(string Name, byte[] Data);

/// <summary>An answer of the report server.</summary>
/// <param name="Ok">The report was accepted.</param>
/// <param name="Message">The text for the user, in either case.</param>
/// <param name="Offline">
/// The program could not reach the server at all. The user can then copy the
/// text and send it by e-mail instead.
/// </param>
public sealed record ReportResult(bool Ok, string Message, bool Offline = false);

/// <summary>
/// Sends a problem report to the licence server.
/// </summary>
public sealed class ReportClient
{
   /// <summary>One minute.</summary>
   public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

   /// <summary>
   /// Web defaults write camelCase names. Null values are left out, so a report without log or
   /// attachments has no "log" or "attachments" field at all.
   /// </summary>
   private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
   {
      DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
   };

   private static readonly Regex EmailPattern = new(
      @"^[^\s@]{1,64}@[^\s@.]+(\.[^\s@.]+)+$",
      RegexOptions.Compiled);

   private readonly HttpClient http;

   public ReportClient(HttpClient http, string baseUrl)
   {
      this.http = http;
      // Trailing slashes are removed so that appending "/api/report" never gives a double slash.
      BaseUrl = baseUrl.TrimEnd('/');
   }

   /// <summary>A client which talks to the production server.</summary>
   public static ReportClient CreateDefault() =>
      new(new HttpClient { Timeout = DefaultTimeout }, Licensing.LicenceKeys.BaseUrl);

   public string BaseUrl { get; }

   public const int MessageMin = 10;
   public const int MessageMax = 4000;
   public const int LogMax = 60000;
   public const int EmailMax = 254;

   public const int AttachmentMaxCount = 5;
   /// <summary>
   /// These are decimal megabytes, matching the division by 1,000,000 in the messages, which
   /// therefore show 3 MB and 8 MB exactly.
   /// </summary>
   public const int AttachmentMaxBytes = 3 * 1000 * 1000;
   public const int AttachmentTotalBytes = 8 * 1000 * 1000;

   /// <summary>
   /// Checks what will be sent before the request leaves the computer. The return
   /// value is null for a good report and the text to show the user otherwise.
   /// </summary>
   public static string? Validate(ProblemReport report)
   {
      // Blanks around the address do not count, and the trimmed address is also what gets sent.
      var email = report.Email.Trim();
      if (email.Length == 0)
      {
         return "Enter your e-mail address so that we can answer you.";
      }
      if (email.Length > EmailMax || !EmailPattern.IsMatch(email))
      {
         return "That does not look like an e-mail address.";
      }

      // The length is counted after trimming, so padding with blanks cannot reach the minimum.
      var messageLength = report.Message.Trim().Length;
      if (messageLength < MessageMin)
      {
         return $"Describe the problem in a few words (at least {MessageMin} characters).";
      }
      if (messageLength > MessageMax)
      {
         return $"The text is too long ({messageLength} characters, at most {MessageMax}). Please shorten it.";
      }

      return ValidateAttachments(report.Attachments);
   }

   /// <summary>The check of the files which go with the report, on its own.</summary>
   public static string? ValidateAttachments(IReadOnlyList<ReportAttachment>? files)
   {
      if (files is null or { Count: 0 })
      {
         return null;
      }

      if (files.Count > AttachmentMaxCount)
      {
         return $"At most {AttachmentMaxCount} files can be added.";
      }

      long total = 0;
      foreach (var file in files)
      {
         // Size is checked before kind, and each file before the total, so the message names the
         // first file that breaks a rule.
         if (file.Data.Length > AttachmentMaxBytes)
         {
            return $"The file '{file.Name}' is too large (at most {AttachmentMaxBytes / 1_000_000.0:0.#} MB).";
         }
         if (FileKind(file.Data) is null)
         {
            return $"'{file.Name}' is not a picture, zip, PDF, MIDI or text file.";
         }
         total += file.Data.Length;
      }

      // This is reached only when every file is allowed on its own. Five files of 2 MB each pass
      // every single check but exceed 8 MB together.
      return total > AttachmentTotalBytes
         ? $"The files are too large together (at most {AttachmentTotalBytes / 1_000_000} MB)."
         : null;
   }

   /// <summary>The kind of a picture by its first bytes, or null when it is none allowed.</summary>
   public static string? ImageKind(byte[] b)
   {
      // Each branch needs more bytes than its signature, so a file cut off right after the
      // signature is not taken as a picture.
      if (b.Length > 12 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
         && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A)
      {
         return "png";
      }
      if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
      {
         return "jpg";
      }
      if (b.Length > 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8'
         && (b[4] == '7' || b[4] == '9') && b[5] == 'a')
      {
         return "gif";
      }
      if (b.Length > 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
         && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P')
      {
         return "webp";
      }
      return null;
   }

   /// <summary>The kind of any file which may be added to a report, or null when it may not.</summary>
   public static string? FileKind(byte[] b)
   {
      var image = ImageKind(b);
      if (image is not null)
      {
         return image;
      }

      // docx, xlsx, odt and the like are zips too
      if (b.Length > 3 && b[0] == 'P' && b[1] == 'K'
         && ((b[2] == 3 && b[3] == 4) || (b[2] == 5 && b[3] == 6)))
      {
         // Both a first entry header and the end record that starts an empty archive count as a
         // zip.
         return "zip";
      }

      if (b.Length > 5 && b[0] == '%' && b[1] == 'P' && b[2] == 'D' && b[3] == 'F' && b[4] == '-')
      {
         return "pdf";
      }

      if (b.Length > 8 && b[0] == 'M' && b[1] == 'T' && b[2] == 'h' && b[3] == 'd')
      {
         return "mid";
      }

      // text: no zero byte in the first kilobytes and valid text in UTF-8
      if (b.Length > 0 && Array.IndexOf(b, (byte)0, 0, Math.Min(b.Length, 8192)) < 0)
      {
         // The zero-byte scan covers only the first 8192 bytes, but the strict decoder reads the
         // whole file, so invalid UTF-8 anywhere refuses it. An empty file never gets here and is
         // refused.
         try
         {
            // DecoderFallbackException derives from ArgumentException, so invalid bytes land in
            // the catch below.
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
              .GetString(b);
            return "txt";
         }
         catch (ArgumentException)
         {
         }
      }

      return null;
   }

   /// <summary>
   /// Sends the report. The log, the version, the licence state and the operating
   /// system are added here; the user's address and the description are taken
   /// from <paramref name="report"/>.
   /// </summary>
   public async Task<ReportResult> SendAsync(
      ProblemReport report,
      string version,
      string licenceState,
      string? logText,
      CancellationToken ct = default)
   {
      // This check runs again here so that a caller which skipped Validate still cannot send a bad
      // report.
      var failure = Validate(report);
      if (failure is not null)
      {
         return new ReportResult(false, failure);
      }

      // Base64 grows attachments by a third: 8,000,000 bytes become 10,666,668 characters in the
      // body.
      var body = new
      {
         email = report.Email.Trim(),
         message = report.Message.Trim(),
         version,
         os = RuntimeInformation.OSDescription,
         licence = licenceState,
         log = report.AttachLog && !string.IsNullOrWhiteSpace(logText) ? logText : null,
         attachments = report.Attachments is { Count: > 0 } files
            ? files.Select(f => new
            {
               name = f.Name,
               data = Convert.ToBase64String(f.Data),
            }).ToArray()
            : null,
      };

      // An HttpClient timeout surfaces as TaskCanceledException while the caller's token is not
      // cancelled, so it counts as offline. A cancellation by the caller still propagates.
      try
      {
         using var response = await http.PostAsJsonAsync($"{BaseUrl}/api/report", body, Json, ct)
            .ConfigureAwait(false);
         if (response.IsSuccessStatusCode)
         {
            return new ReportResult(true, "Thank you. Your report was sent. We will answer to your e-mail address.");
         }
         // A failure while reading the error body is raised inside this try, so it also ends as an
         // offline result.
         return new ReportResult(false, await ReadMessage(response, ct).ConfigureAwait(false));
      }
      catch (Exception error) when (error is HttpRequestException
                                 || (error is TaskCanceledException && !ct.IsCancellationRequested))
      {
         // the calling code must always get an answer
         return new ReportResult(false, OfflineMessage, Offline: true);
      }
   }

   /// <summary>Shown when the server cannot be reached.</summary>
   public const string OfflineMessage =
      "The report could not be sent because the server cannot be reached. Check the internet "
    + "connection and try again, or copy the text and e-mail it to support.";

   private static async Task<string> ReadMessage(HttpResponseMessage response, CancellationToken ct)
   {
      try
      {
         using var body = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
         // The server's text is used only when the body is a JSON object with a non-blank string
         // "message". An empty or non-JSON body throws JsonException and falls through to the
         // generic text.
         if (body.RootElement.ValueKind == JsonValueKind.Object
            && body.RootElement.TryGetProperty("message", out var message)
            && message.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(message.GetString()))
         {
            return message.GetString()!.Trim();
         }
      }
      catch (JsonException)
      {
      }

      // Status 429 gets its own text, and every other status shows its number.
      return response.StatusCode == HttpStatusCode.TooManyRequests
         ? "Too many reports were sent lately. Please try again later."
         : $"The server did not accept the report (error {(int)response.StatusCode}). Please try again later.";
   }
}
