// Stand-in for the RetailPOS REST API: each route the client's HTTP clients call is handed to the Infrastructure service that does the work, on a SQLite file.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using FluentValidation;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Application.Validation;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Interceptors;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPosApi;

public static class RetailPosApiServer
{
    /// <summary>Builds the schema and seed on the SQLite file the way the client's start does, then starts listening.</summary>
    public static async Task<WebApplication> StartAsync(string databasePath, string url)
    {
        var uri = new Uri(url);
        if (!uri.IsLoopback) throw new ArgumentException("The stand-in listens on this machine only.", nameof(url));

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Services.AddRetailPosInfrastructure($"Data Source={databasePath}", DatabaseProvider.Sqlite);
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<ApiSession>();
        builder.Services.AddScoped<ICurrentUserAccessor, ApiCurrentUserAccessor>();
        // The Application layer's checks: each DTO that has a validator is checked before its service sees it.
        builder.Services.AddValidatorsFromAssemblyContaining<UpsertProductDtoValidator>();

        var app = builder.Build();
        using (var scope = app.Services.CreateScope())
            await DbSeeder.SeedAsync(scope.ServiceProvider.GetRequiredService<RetailPosDbContext>());

        app.Use(async (context, next) =>
        {
            // A service's refusal reaches the client as a failure status with the reason as text.
            try { await next(context); }
            catch (Exception ex) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = ex is KeyNotFoundException ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync(ex.GetBaseException().Message);
            }
        });
        ApiRoutes.Map(app.MapGroup("").AddEndpointFilter(ValidateBodiesAsync));
        await app.StartAsync();
        return app;
    }

    /// <summary>Answers 400 with the validator's messages when a received DTO fails its Application-layer rules.</summary>
    private static async ValueTask<object?> ValidateBodiesAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        foreach (var argument in context.Arguments)
        {
            if (argument is null) continue;
            var validatorType = typeof(IValidator<>).MakeGenericType(argument.GetType());
            if (context.HttpContext.RequestServices.GetService(validatorType) is not IValidator validator) continue;
            var result = await validator.ValidateAsync(new ValidationContext<object>(argument), context.HttpContext.RequestAborted);
            if (!result.IsValid)
                return Results.Text(string.Join(Environment.NewLine, result.Errors.Select(e => e.ErrorMessage)), statusCode: StatusCodes.Status400BadRequest);
        }
        return await next(context);
    }
}

/// <summary>The user of the last successful login: the clients send no token, so the server acts for that user.</summary>
public sealed class ApiSession
{
    public int? UserId { get; set; }

    public int RequireUser() => UserId ?? throw new InvalidOperationException("No user has logged in.");
}

public sealed class ApiCurrentUserAccessor(ApiSession session, IHttpContextAccessor http) : ICurrentUserAccessor
{
    public int? UserId => session.UserId;
    public string? IpAddress => http.HttpContext?.Connection.RemoteIpAddress?.ToString();
}
