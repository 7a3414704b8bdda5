namespace RetailPOS.Infrastructure.Interceptors;

/// <summary>
/// The accessor used when the host registers none of its own: no signed-in user, and the
/// machine name as the workstation on audit entries. The client replaces it with its session's.
/// </summary>
public class DefaultCurrentUserAccessor : ICurrentUserAccessor
{
    public int? UserId => null;

    public string? IpAddress => Environment.MachineName;
}
