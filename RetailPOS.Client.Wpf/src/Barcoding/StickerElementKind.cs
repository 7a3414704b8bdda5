/*
 * Names the eight kinds of element a sticker can hold, from product name to custom text.
 */
namespace RetailPOS.Client.Wpf.Barcoding;

public enum StickerElementKind
{
    ProductName,
    Barcode,
    BarcodeText,
    Price,
    ExpiryDate,
    ManufacturingDate,
    CompanyName,
    CustomText
}
