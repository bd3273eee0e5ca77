using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TORLEVEX.Engine.Support;

/// <summary>Reads the tail of the program log for a problem report.</summary>
public static class ReportLog
{
   /// <summary>
   /// The last <paramref name="maxChars"/> characters of the log and the first
   /// lines of it with the user name and the computer name hidden. The program
   /// keeps writing to the file while it is open, so the stream is opened in a
   /// shared mode. Null when there is no log yet.
   /// </summary>
   public static string? Tail(string? file = null, int maxChars = 59800)
   {
      file ??= App.AppLog.FilePath;
      try
      {
         if (!File.Exists(file))
         {
            return null;
         }

         using var stream = new FileStream(
            file,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
         // UTF-8 uses at most four bytes per character, so reading 4 × maxChars bytes yields at
         // least maxChars characters whenever the file is that long.
         var start = Math.Min(stream.Length, maxChars * 4L);
         stream.Seek(-start, SeekOrigin.End);
         var raw = new byte[start];
         stream.ReadExactly(raw);
         // The seek can land inside a multi-byte character. That broken first line is dropped
         // below.
         var tail = Mask(Encoding.UTF8.GetString(raw));

         // the first lines of the file, then the tail cut at a line start
         if (start < stream.Length || tail.Length > maxChars)
         {
            // Head seeks back to the start, so it must run only after the tail has been read.
            var head = Head(stream) + "[... earlier lines left out ...]\n";
            var room = Math.Max(0, maxChars - head.Length);
            if (tail.Length > room)
            {
               // When room is 0, this range is empty and only the head remains.
               tail = tail[^room..];
            }
            var line = tail.IndexOf('\n');
            if (line >= 0)
            {
               tail = tail[(line + 1)..];
            }
            return head + tail;
         }

         return tail;
      }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException)
      {
         return null;
      }
   }

   private static string Head(FileStream stream)
   {
      stream.Seek(0, SeekOrigin.Begin);
      var raw = new byte[(int)Math.Min(stream.Length, 2000L)];
      stream.ReadExactly(raw);
      var lines = Mask(Encoding.UTF8.GetString(raw)).Split('\n');
      // Only the first three lines are kept, and they are cut at 600 characters.
      var text = string.Join('\n', lines.Take(3)) + "\n";
      return text.Length > 600 ? text[..600] + "\n" : text;
   }

   /// <summary>Hides the user name and the computer name in log text.</summary>
   public static string Mask(string text)
   {
      foreach (var (value, marker) in new[]
      {
         (Environment.UserName, "<user>"),
         (Environment.MachineName, "<pc>"),
      })
      {
         // Names shorter than three characters are skipped, because they would match inside
         // ordinary words.
         if (value.Length < 3)
         {
            continue;
         }
         // Escape makes dots and similar characters in the name literal, and case is ignored.
         text = Regex.Replace(text, Regex.Escape(value), marker, RegexOptions.IgnoreCase);
      }
      return text;
   }
}
