// The callers (010's services and save interceptors, the client's WpfCurrentUserAccessor) reach
// this interface through RetailPOS.Infrastructure.Interceptors, so it is declared in that namespace.
namespace RetailPOS.Infrastructure.Interceptors;

/// <summary>
/// Who is making the current change: the signed-in user (null before sign-in) and the
/// workstation it comes from, as recorded on audit entries.
/// </summary>
public interface ICurrentUserAccessor
{
    int? UserId { get; }
    string? IpAddress { get; }
}
