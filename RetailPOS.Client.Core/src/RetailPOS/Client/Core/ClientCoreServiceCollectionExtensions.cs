/*
 * Registers the client core's shared services and typed HTTP clients, using one options object for
 * the base address of every API client except the cloud sync client.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Core;

public static class ClientCoreServiceCollectionExtensions
{
    public static IServiceCollection AddRetailPosClientCore(this IServiceCollection services, RetailPosApiOptions apiOptions)
    {
        // Resolving the options type yields the caller's instance itself.
        services.AddSingleton(apiOptions);
        // One session instance is shared by all consumers for the container's lifetime.
        services.AddSingleton<UserSessionService>();
        services.AddSingleton<IReceiptPrinter, FileStubReceiptPrinter>();

        // The lambda runs each time the factory builds a client, so an invalid or relative BaseUrl
        // throws UriFormatException then, not during registration.
        services.AddHttpClient<IAuthApiClient, AuthApiClient>(c => c.BaseAddress = new Uri(apiOptions.BaseUrl));
        services.AddHttpClient<ICategoryApiClient, CategoryApiClient>(c => c.BaseAddress = new Uri(apiOptions.BaseUrl));
        services.AddHttpClient<IBrandApiClient, BrandApiClient>(c => c.BaseAddress = new Uri(apiOptions.BaseUrl));
        services.AddHttpClient<IUnitApiClient, UnitApiClient>(c => c.BaseAddress = new Uri(apiOptions.BaseUrl));
        services.AddHttpClient<IProductApiClient, ProductApiClient>(c => c.BaseAddress = new Uri(apiOptions.BaseUrl));
        services.AddHttpClient<ISystemSettingsApiClient, SystemSettingsApiClient>(c => c.BaseAddress = new Uri(apiOptions.BaseUrl));
        services.AddHttpClient<IMessagingApiClient, MessagingApiClient>(c => c.BaseAddress = new Uri(apiOptions.BaseUrl));
        services.AddHttpClient<ICustomerApiClient, CustomerApiClient>(c => c.BaseAddress = new Uri(apiOptions.BaseUrl));
        services.AddHttpClient<ISalesApiClient, SalesApiClient>(c => c.BaseAddress = new Uri(apiOptions.BaseUrl));
        services.AddHttpClient<ISalesReturnApiClient, SalesReturnApiClient>(c => c.BaseAddress = new Uri(apiOptions.BaseUrl));
        services.AddHttpClient<IShiftApiClient, ShiftApiClient>(c => c.BaseAddress = new Uri(apiOptions.BaseUrl));
        // This client gets no base address from these options.
        services.AddHttpClient<ISyncCloudApiClient, SyncCloudApiClient>();

        // Returning the collection allows registration calls to be chained.
        return services;
    }
}
