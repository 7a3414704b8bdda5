using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Distribution
{
    // A row wrapper so a driver can be chosen for this specific pending delivery.
    public partial class PendingDeliveryRowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public PendingDeliveryDto Order { get; }
        /// <summary>
        /// Driver choice is held per row, so each pending delivery can get a different driver; null
        /// until one is picked.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private DeliveryDriverOptionDto? selectedDriver;

        public PendingDeliveryRowViewModel(PendingDeliveryDto order) => Order = order;
    }
}
