using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.DataMigration;

/// <summary>
/// Bundle of dependencies used by the data migration.
/// </summary>
internal sealed record MigrationServices(
    RetailPosDbContext Db,
    ICategoryService Categories,
    IBrandService Brands,
    IProductService Products,
    ICustomerService Customers,
    ISupplierService Suppliers,
    IUnitService Units);

/// <summary>
/// One planned action against a single spreadsheet row.
/// </summary>
internal sealed record MigrationPlanItem(
    int Row,
    MigrationRowStatus Status,
    string? Key,
    string Description,
    string Message,
    Func<CancellationToken, Task> Apply,
    bool IsUpdate = false,
    int ApplyOrder = 0);
