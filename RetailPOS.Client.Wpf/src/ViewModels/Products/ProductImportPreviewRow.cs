/*
 * Wraps one product-import preview result for display, passing its row fields and validity through
 * as read-only properties that read the wrapped DTO on every access.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Products;

public class ProductImportPreviewRow
{
    public ProductImportPreviewRow(ProductImportPreviewRowDto dto) => Dto = dto;

    public ProductImportPreviewRowDto Dto { get; }

    public int RowNumber => Dto.Row.RowNumber;
    public string Name => Dto.Row.Name;
    public string? Category => Dto.Row.Category;
    public decimal CostPrice => Dto.Row.CostPrice;
    public decimal SalePrice => Dto.Row.SalePrice;
    public bool IsValid => Dto.IsValid;
    /// <summary>
    /// Always the opposite of IsValid, so each row is in exactly one of the two states.
    /// </summary>
    public bool IsError => !Dto.IsValid;
    /// <summary>
    /// Valid rows show "OK" and invalid rows show "Error".
    /// </summary>
    public string StatusText => Dto.IsValid ? "OK" : "Error";
    public string? Message => Dto.Message;
}
