namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// One row of the Historical Data screen's "Show" dropdown - also the export
/// button's caption, so it names the data it writes out.
/// </summary>
public sealed class HistoryKindOption
{
    /// <summary>
    /// Key and Title are the same text; the caption reads e.g. "Export Sales invoices".
    /// </summary>
    public HistoryKindOption(string key)
    {
        Key = key;
        Title = key;
        ExportCaption = "Export " + key;
    }

    public string Key { get; }

    public string Title { get; }

    public string ExportCaption { get; }
}
