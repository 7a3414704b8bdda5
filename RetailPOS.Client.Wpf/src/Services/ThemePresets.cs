/*
 * Five fixed color sets for the app's accent and sidebar. ThemeService applies one by writing its
 * three hex values as brushes, and restores a saved choice by matching its Name against All.
 */
namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Each hex string must parse with ColorConverter, or applying the preset throws.
/// </summary>
public record ThemePreset(
    string Name,
    string PrimaryAccentHex,
    string PrimaryAccentDarkHex,
    string SidebarBackgroundHex);

public static class ThemePresets
{
    public static readonly ThemePreset Indigo = new(
        Name: "Indigo (Default)",
        PrimaryAccentHex: "#6D5EF5",
        PrimaryAccentDarkHex: "#5847E0",
        SidebarBackgroundHex: "#0F1729");

    public static readonly ThemePreset Emerald = new(
        Name: "Emerald",
        PrimaryAccentHex: "#10B981",
        PrimaryAccentDarkHex: "#059669",
        SidebarBackgroundHex: "#0B1F1A");

    public static readonly ThemePreset Crimson = new(
        Name: "Crimson",
        PrimaryAccentHex: "#DC2626",
        PrimaryAccentDarkHex: "#B91C1C",
        SidebarBackgroundHex: "#1F0B0B");

    public static readonly ThemePreset Amber = new(
        Name: "Amber",
        PrimaryAccentHex: "#F59E0B",
        PrimaryAccentDarkHex: "#D97706",
        SidebarBackgroundHex: "#1F1608");

    public static readonly ThemePreset Slate = new(
        Name: "Slate (Neutral)",
        PrimaryAccentHex: "#475569",
        PrimaryAccentDarkHex: "#334155",
        SidebarBackgroundHex: "#0F172A");

    /// <summary>
    /// On load, a saved Name not found here falls back to Indigo, so renaming a preset loses users'
    /// saved choices.
    /// </summary>
    public static readonly IReadOnlyList<ThemePreset> All = [Indigo, Emerald, Crimson, Amber, Slate];
}
