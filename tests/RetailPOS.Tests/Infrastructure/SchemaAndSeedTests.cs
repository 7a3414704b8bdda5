/*
 * Checks that a fresh SQLite database, built through the same infrastructure registration the
 * client uses, gets its schema from one migration and its starting rows from the seeder. It also
 * checks that the seeded owner can log in and that seeding twice adds nothing. Each test instance
 * gets its own temp folder and service provider, built in the constructor and torn down in
 * Dispose. Each helper opens its own DI scope, so each DbContext reads committed data rather than
 * another context's tracked entities.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Infrastructure.Services;

namespace RetailPOS.Tests.Infrastructure;

/// <summary>
/// A new SQLite file gets its schema from the InitialCreate migration and its first data from
/// DbSeeder.SeedAsync, as the client starts it.
/// </summary>
public sealed class SchemaAndSeedTests : IDisposable
{
    /// <summary>
    /// The GUID in the folder name gives each test instance its own database file, so tests running
    /// in parallel never share one.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "pos-schema-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _services;

    public SchemaAndSeedTests()
    {
        Directory.CreateDirectory(_folder);
        _services = new ServiceCollection()
            .AddLogging()
            .AddRetailPosInfrastructure($"Data Source={Path.Combine(_folder, "pos.db")}", DatabaseProvider.Sqlite)
            .BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        // Pooled SQLite connections keep the file open, so the pools are cleared before the folder
        // is deleted. A failed delete is swallowed, so cleanup cannot fail a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    private async Task SeedAsync()
    {
        using var scope = _services.CreateScope();
        await DbSeeder.SeedAsync(scope.ServiceProvider.GetRequiredService<RetailPosDbContext>());
    }

    private async Task<int[]> SeededCountsAsync()
    {
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
        // Returns row counts for each seeded table in a fixed order, so two snapshots can be
        // compared element by element.
        return
        [
            await db.Roles.CountAsync(), await db.Permissions.CountAsync(), await db.Users.CountAsync(),
            await db.Units.CountAsync(), await db.TaxRates.CountAsync(), await db.Currencies.CountAsync(),
            await db.Warehouses.CountAsync(), await db.Terminals.CountAsync(), await db.Accounts.CountAsync(),
            await db.Customers.CountAsync(), await db.RestaurantTables.CountAsync(), await db.NumberingSequences.CountAsync(),
        ];
    }

    [Fact]
    public async Task FreshDatabaseIsCreatedSeededAndTheOwnerLogsIn()
    {
        await SeedAsync();

        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
        // Exactly one migration must be applied to the new file; adding a migration changes this
        // expected list.
        Assert.Equal(["20260922072139_InitialCreate"], await db.Database.GetAppliedMigrationsAsync());
        // Any seeded terminal will do here; the login request just needs a real terminal id.
        var terminalId = (await db.Terminals.FirstAsync()).Id;

        var login = await scope.ServiceProvider.GetRequiredService<IAuthService>()
            .LoginAsync(new LoginRequestDto("owner", "Owner@123", terminalId));

        Assert.True(login.Success, login.ErrorMessage);
        Assert.Equal("Manager", login.RoleName);
    }

    [Fact]
    public async Task SecondSeedChangesNothing()
    {
        await SeedAsync();
        var first = await SeededCountsAsync();

        await SeedAsync();

        // Checking for no zero first proves every table was actually seeded, so equal counts
        // afterwards mean the second seed changed nothing rather than both snapshots being empty.
        Assert.DoesNotContain(0, first);
        Assert.Equal(first, await SeededCountsAsync());
    }
}
