/*
 * Declares the column alignment options used by report designs.
 */
namespace RetailPOS.Reporting.Designs;

/// <summary>
/// Left is 0, so an unset field defaults to left alignment.
/// </summary>
public enum ColumnAlign { Left, Center, Right }
