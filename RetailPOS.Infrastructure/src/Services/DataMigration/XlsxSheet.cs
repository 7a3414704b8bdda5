namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>What one sheet of the workbook holds.</summary>
internal sealed record XlsxSheet(string Name, List<(int Number, string[] Cells)> Rows);
