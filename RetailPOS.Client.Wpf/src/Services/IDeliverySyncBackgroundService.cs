namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Polls <c>GET /api/sync/delivery/{branchId}</c> on a slower cadence
/// than inventory / master-data and writes incoming Uber/Careem
/// orders into the local DB through <c>ISalesInvoiceRepository</c>
/// + <c>IDeliveryOrderRepository</c> using a reserved
/// <c>delivery-webhook</c> user session. Cashier accepts /
/// preps / marks ready / dispatches via the existing
/// SalesInvoice + DispatchNote flow at the branch POS.
///
/// Plugin-cost note: 15-minute default poll. Could push to 30 min
/// without much user-visible loss — Uber/Careem don't burn arrival
/// time on our side because they already charge the customer.
/// </summary>
public interface IDeliverySyncBackgroundService
{
    /// <summary>
    /// Start begins the polling loop and Stop ends it; the poll interval is set in the
    /// implementation.
    /// </summary>
    void Start();
    void Stop();
}
