using System;
using System.Windows;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>A screen side that the dragged card can dock to.</summary>
public sealed record DockPlace(Rect Bounds, string LocKey, bool IsCurrent, Action<SalesLayout> Apply);
