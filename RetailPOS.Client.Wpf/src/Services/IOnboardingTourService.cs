/*
 * Exposes the tour's read-only step list, decides asynchronously whether to show it, and marks it
 * complete or resets it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RetailPOS.Client.Wpf.Services
{
    public interface IOnboardingTourService
    {
        IReadOnlyList<TourStep> Steps { get; }

        Task<bool> ShouldShowTourAsync();
        Task MarkTourCompleteAsync();
        Task ResetTourAsync();
    }
}
