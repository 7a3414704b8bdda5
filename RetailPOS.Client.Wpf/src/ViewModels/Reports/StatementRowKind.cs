/*
 * Distinguishes the kinds of rows a statement report lays out.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

public enum StatementRowKind
{
    Group,
    Account,
    EntriesHeader,
    Entry,
    Footer,
    Line,
}
