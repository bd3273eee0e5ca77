namespace TORLEVEX.Core.FileViewer;

/// <summary>How the viewer-level used-file finder may traverse.</summary>
public enum SetBankKind { KorfBank, FolderBank, SampleFolder }
