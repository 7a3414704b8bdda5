/*
 * Pairs one product with an editable copy count and date strings for sticker printing, raising
 * change notifications so bound views update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Products;

public partial class StickerQueueItem : ObservableObject
{
    public ProductListItemDto Product { get; }

    /// <summary>
    /// The toolkit generates a notifying Copies property from this field; it starts at one copy.
    /// </summary>
    [ObservableProperty]
    private int copies = 1;

    [ObservableProperty]
    private string manufacturingDate = string.Empty;

    [ObservableProperty]
    private string expiryDate = string.Empty;

    public StickerQueueItem(ProductListItemDto product)
    {
        Product = product;
    }
}
