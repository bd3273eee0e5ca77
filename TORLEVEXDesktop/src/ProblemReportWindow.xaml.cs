/*
 * Collects a support report in one window and sends it. Attachments go through Add, which checks
 * the count limit, shrinks an oversized picture through PictureLoader, and has
 * ReportClient.ValidateAttachments judge the list as it would be before the file joins _files.
 * Sending builds a ProblemReport from the boxes, the attachments and the log checkbox, and
 * validates it. Only then does it send the report with the version, the licence state and, when
 * chosen, the log tail. Each outcome shows through Say in the status line rather than in a dialog.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine.Licensing;
using TORLEVEX.Engine.Support;

namespace TORLEVEX.Desktop;

/// <summary>
/// Writes a problem report to support: e-mail, text, up to five files or pasted pictures and, when
/// chosen, the tail of the program log. Without a connection the text can be copied instead.
/// </summary>
public partial class ProblemReportWindow : Window
{
    /// <summary>
    /// FileList is bound to this collection, so adding or removing an attachment here updates the
    /// list shown.
    /// </summary>
    private readonly ObservableCollection<ReportAttachment> _files = new();

    public ProblemReportWindow()
    {
        InitializeComponent();
        FileList.ItemsSource = _files;
        VersionLine.Text = Loc.F("Version {0} will be sent with the report, and the Windows version.", AppVersion.Current);
    }

    /// <summary>Opens the report window over the active window.</summary>
    public static void Open()
    {
        var window = new ProblemReportWindow();
        // The active window is preferred as owner, so the report opens over whatever window was in
        // front; the main window is the fallback.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow;
        // An owner that is not visible is not used, so the window is centred on the screen
        // instead.
        if (owner is { IsVisible: true }) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Show();
    }

    private void Say(string text, bool error)
    {
        Status.Text = Loc.Auto(text);
        // A resource reference rather than a fixed brush keeps the colour tied to the "Bad" or
        // "Text" resource.
        Status.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, error ? "Bad" : "Text");
    }

    /// <summary>Adds a file when there is room for it and the report takes it; a picture too large is made smaller.</summary>
    private void Add(string name, byte[] data)
    {
        // The count is checked first, so a file over the limit is refused before any shrinking
        // work is done.
        if (_files.Count >= ReportClient.AttachmentMaxCount)
        {
            Say(Loc.F("At most {0} files can be added.", ReportClient.AttachmentMaxCount), true);
            return;
        }

        // Only data that ImageKind recognises as a picture is shrunk; any other file over the size
        // limit is left to ValidateAttachments to judge.
        if (data.Length > ReportClient.AttachmentMaxBytes && ReportClient.ImageKind(data) is not null)
        {
            if (PictureLoader.Fit(data, ReportClient.AttachmentMaxBytes) is not { } smaller)
            {
                Say(Loc.F("The picture '{0}' is too large and could not be made smaller.", name), true);
                return;
            }
            // The extension changes to .jpg to go with the smaller data, e.g. shot.png becomes
            // shot.jpg.
            name = Path.ChangeExtension(name, ".jpg");
            data = smaller;
        }

        var file = new ReportAttachment(name, data);
        // The check sees the whole list as it would be after adding, and on a refusal _files stays
        // unchanged.
        if (ReportClient.ValidateAttachments(_files.Append(file).ToList()) is { } refusal)
        {
            Say(refusal, true);
            return;
        }
        _files.Add(file);
        // An empty message clears a refusal left from an earlier attempt.
        Say("", false);
    }

    private void OnAddFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = Loc.X("Add files") };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var path in dialog.FileNames)
        {
            // Each chosen file is read and added on its own; a read failure shows in the status
            // line and the loop goes on with the next file.
            try { Add(Path.GetFileName(path), File.ReadAllBytes(path)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say(ex.Message, true); }
        }
    }

    private void OnPastePicture(object sender, RoutedEventArgs e)
    {
        if (PictureLoader.FromClipboard() is not { } png)
        {
            Say("There is no picture on the clipboard. Make a screenshot first (Win+Shift+S), then press this again.", true);
            return;
        }
        // The name is numbered from the current count, e.g. with two files already added the
        // picture becomes picture-3.png.
        Add($"picture-{_files.Count + 1}.png", png);
    }

    private void OnRemoveFile(object sender, RoutedEventArgs e)
    {
        if (FileList.SelectedItem is ReportAttachment file) _files.Remove(file);
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // The box is read once, so the report's flag and the log tail sent with it agree.
        var attachLog = ShareLog.IsChecked == true;
        var report = new ProblemReport(EmailBox.Text, ProblemText.Text, attachLog, _files.ToList());
        if (ReportClient.Validate(report) is { } refusal)
        {
            Say(refusal, true);
            return;
        }

        // The button stays disabled while the send is awaited, so a second click cannot start
        // another send; finally enables it again.
        SendButton.IsEnabled = false;
        Say("Sending...", false);
        try
        {
            var result = await ReportClient.CreateDefault().SendAsync(report, AppVersion.Current.ToString(),
                LicenceGate.State.ToString(), attachLog ? ReportLog.Tail() : null);
            // result.Ok picks the colour, so a refused or failed send shows in the failure colour.
            Say(result.Message, !result.Ok);
        }
        finally { SendButton.IsEnabled = true; }
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            // The copied text holds the version, the trimmed e-mail and the trimmed problem text,
            // ready to paste into an e-mail.
            Clipboard.SetText(Loc.F("Korg Set Manager {0}\nE-mail: {1}\n\n{2}", AppVersion.Current, EmailBox.Text.Trim(), ProblemText.Text.Trim()));
            Say("The text was copied. You can paste it into an e-mail.", false);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // This catch handles a clipboard that cannot be written, often because another program
            // holds it.
            Say("The clipboard is busy. Select the text and copy it yourself.", true);
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
