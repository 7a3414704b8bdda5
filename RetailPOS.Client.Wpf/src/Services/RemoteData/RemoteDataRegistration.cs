/*
 * Registers the remote data entry services and, once the container is built, starts the agent that
 * fits this PC's role while keeping the RemoteDataStatus banner current. RemoteDataStatus.IsLaptop
 * picks the role in both methods, so it must be set before registration and keep the same value at
 * start. On a laptop, StartAgents asks for LaptopDataAgent and RemoteOutbox, which must be
 * registered by then.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Settings;
using RetailPOS.Infrastructure.RemoteData;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>Wires the remote data entry parts.</summary>
public static class RemoteDataRegistration
{
    public static IServiceCollection AddRemoteDataEntry(this IServiceCollection services)
    {
        // Singletons, so the agent resolved in StartAgents is the same instance every other
        // consumer receives.
        services.AddSingleton<RemoteCommandApplier>();
        services.AddSingleton<ShopDataAgent>();
        services.AddTransient<RemoteDataViewModel>();
        if (RemoteDataStatus.IsLaptop)
        {
            // On a laptop the write proxies and the laptop agent are registered as well.
            RemoteWriteProxyRegistration.AddRemoteLaptopProxies(services, RemoteDataStore.OutboxDatabase);
            services.AddSingleton<LaptopDataAgent>();
        }
        return services;
    }

    /// <summary>Sets the refusal messages of the write proxy, then starts this PC's agent and its banner.</summary>
    public static void StartAgents(IServiceProvider services, LocalizationService loc)
    {
        // The proxy calls these delegates when it refuses a write, so the text is looked up in loc
        // at that moment. For kind "X" and action "Y", the keys Remote.Kind.X and Remote.Allowed.Y
        // fill the Remote.Allowed.Refused format.
        RemoteWriteProxy.OnlyAtShopMessage = () => loc["Remote.OnlyAtShop"];
        RemoteWriteProxy.NotAllowedMessage = (kind, action) =>
            string.Format(loc["Remote.Allowed.Refused"], loc["Remote.Kind." + kind], loc["Remote.Allowed." + action]);
        if (RemoteDataStatus.IsLaptop)
        {
            var agent = services.GetRequiredService<LaptopDataAgent>();
            var outbox = services.GetRequiredService<RemoteOutbox>();
            // Read once here, so the banner keeps showing this ShopName, or "-" when no laptop
            // configuration is stored.
            var cfg = RemoteDataStore.LoadLaptop();
            void Banner()
            {
                int open = 0;
                // A failing outbox count is swallowed and shown as 0, so the banner still updates.
                try { open = outbox.OpenCount(); } catch { }
                string text = string.Format(loc["Remote.Banner.Laptop"], cfg?.ShopName ?? "-", open);
                // At most one suffix is added, checked in the order revoked, version mismatch,
                // offline. The warning flag follows only an error or a revocation, not a version
                // mismatch alone.
                if (agent.Revoked) text += " " + loc["Remote.Revoked"];
                else if (agent.VersionMismatch) text += " " + loc["Remote.Laptop.Version"];
                else if (agent.LastError is not null) text += " " + loc["Remote.Banner.Offline"];
                RemoteDataStatus.Current.Set(text, agent.LastError is not null || agent.Revoked);
            }
            agent.StatusChanged += Banner;
            // Refresh the banner when the outbox changes.
            RemoteOutbox.Changed += Banner;
            // And when a command is queued.
            RemoteDataSignals.Queued += _ => Banner();
            // Shown once before Start, so the banner appears before the agent raises its first
            // event.
            Banner();
            agent.Start();
        }
        else
        {
            var shopAgent = services.GetRequiredService<ShopDataAgent>();
            void Banner()
            {
                // Example: WaitingForOwner 2 and NeedsCheck 1 give the shop banner with 2 and 1.
                // Both at 0 and not revoked give null, which hides the banner.
                string? text = shopAgent.Revoked
                    ? loc["Remote.Revoked"]
                    : (shopAgent.WaitingForOwner + shopAgent.NeedsCheck > 0
                        ? string.Format(loc["Remote.Banner.Shop"], shopAgent.WaitingForOwner, shopAgent.NeedsCheck)
                        : null);
                RemoteDataStatus.Current.Set(text, shopAgent.Revoked);
            }
            shopAgent.StatusChanged += Banner;
            shopAgent.Start();
        }
    }
}
