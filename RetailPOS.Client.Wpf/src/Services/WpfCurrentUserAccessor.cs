/*
 * Supplies the acting user for infrastructure code: the user id comes from the shared session
 * service, and the machine name fills the IP address slot.
 */
using RetailPOS.Client.Core.Services;
using RetailPOS.Infrastructure.Interceptors;

namespace RetailPOS.Client.Wpf.Services;

public class WpfCurrentUserAccessor : ICurrentUserAccessor
{
    private readonly UserSessionService _session;

    public WpfCurrentUserAccessor(UserSessionService session)
    {
        _session = session;
    }

    public int? UserId => _session.UserId;
    public string? IpAddress => Environment.MachineName;
}
