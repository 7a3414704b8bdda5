using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>A register kind in the station-registers chooser: Key is stored, Name is shown, Hint explains it.</summary>
public sealed record RegisterKindChoice(string Key, string Name, string Hint)
{
    public override string ToString() => Name;
}

/// <summary>A tank, pump, user or customer a register entry or coupon is linked to.</summary>
public sealed record LinkChoice(int Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>A fleet vehicle in the filter; a null Id stands for all vehicles.</summary>
public sealed record VehicleChoice(int? Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>One item in the forecourt shop cart.</summary>
public sealed record CartLine(ShopProductDto Product, decimal Qty)
{
    public decimal Total => Qty * Product.Price;
}
