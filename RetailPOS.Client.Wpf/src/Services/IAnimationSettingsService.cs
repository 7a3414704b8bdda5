/*
 * Pairs a settable animations-enabled flag with a change event carrying a bool, plus an async
 * load.
 */
using System.Threading.Tasks;

namespace RetailPOS.Client.Wpf.Services
{
    public interface IAnimationSettingsService
    {
        bool AnimationsEnabled { get; set; }

        event System.EventHandler<bool> AnimationsEnabledChanged;

        Task LoadAsync();
    }
}
