namespace RetailPOS.Reporting.Designs;

/// <summary>
/// One pre-built layout offered as a sample design: a key, a display name, a description and a
/// factory that builds the <see cref="InvoiceDesign"/>. Building the sample writes nothing.
/// </summary>
public sealed record InvoiceDesignSample(string Key, string Name, string Description, Func<InvoiceDesign> Create);
