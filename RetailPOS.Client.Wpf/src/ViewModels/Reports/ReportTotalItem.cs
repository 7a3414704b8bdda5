/*
 * Holds one labelled total as a pair of strings: a header text and its value text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Client.Wpf.Services;
using System.Windows;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// As a positional record, two items with the same Header and Value compare equal.
/// </summary>
public record ReportTotalItem(string Header, string Value);
