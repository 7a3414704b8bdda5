namespace RetailPOS.Application.DTOs;

/// <summary>One product, shown in the pre-migration preview.</summary>
public record UnitMigrationRowDto(
    int ProductId,
    string Code,
    string Name,
    // Human-readable description of the structure this product would convert into.
    string Structure,
    bool AlreadyMigrated);

/// <summary>Summary returned after a migration run.</summary>
public record UnitMigrationResultDto(
    int ProductsConverted,
    int ProductsSkipped,
    int RowsCreated);
