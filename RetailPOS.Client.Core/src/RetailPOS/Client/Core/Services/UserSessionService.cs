namespace RetailPOS.Client.Core.Services;

/// <summary>
/// Holds the current logged-in user's session.
/// </summary>
public class UserSessionService
{
    public int? UserId { get; private set; }
    public string? FullName { get; private set; }
    public string? RoleName { get; private set; }
    public string? Token { get; private set; }
    public int? OpenShiftSessionId { get; private set; }
    /// <summary>
    /// Starts at 1 and is not reset by ClearSession, so it keeps its value across logins.
    /// </summary>
    public int TerminalId { get; private set; } = 1; // default

    public void SetTerminalId(int terminalId) => TerminalId = terminalId;
    /// <summary>
    /// Login state rests on UserId alone; a session with no token still counts as logged in.
    /// </summary>
    public bool IsLoggedIn => UserId.HasValue;

    /// <summary>True when the vendor super-admin logged in.</summary>
    public bool IsVendorSuperAdmin { get; private set; }

    /// <summary>True when the logged-in user is a Technician.</summary>
    public bool IsTechnician { get; private set; }

    public bool IsPrimaryVendor { get; private set; }

    public void SetSession(int userId, string fullName, string roleName, string? token, int? openShiftSessionId, bool isVendorSuperAdmin = false, bool isTechnician = false, bool isPrimaryVendor = false)
    {
        // Primary vendor only counts for a vendor super-admin; the flag is dropped for anyone
        // else.
        IsPrimaryVendor = isVendorSuperAdmin && isPrimaryVendor;
        // Any vendor super-admin also gets technician rights.
        IsTechnician = isTechnician || isVendorSuperAdmin; //Vendor Super Admin implies they can also perform technician actions
        UserId = userId;
        FullName = fullName;
        RoleName = roleName;
        Token = token;
        OpenShiftSessionId = openShiftSessionId;
        IsVendorSuperAdmin = isVendorSuperAdmin;
    }

    public void SetOpenShift(int shiftSessionId) => OpenShiftSessionId = shiftSessionId;

    public void ClearOpenShift() => OpenShiftSessionId = null;

    /// <summary>
    /// Work done inside the returned scope is stamped as this user: UserId and FullName are theirs
    /// until the scope is disposed, and then the previous values come back.
    /// </summary>
    public IDisposable ActAs(int userId, string fullName)
    {
        var (previousId, previousName) = (UserId, FullName);
        UserId = userId;
        FullName = fullName;
        return new ActingScope(() => (UserId, FullName) = (previousId, previousName));
    }

    private sealed class ActingScope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    /// <summary>
    /// Clears every user field and right, but leaves TerminalId as it is.
    /// </summary>
    public void ClearSession()
    {
        UserId = null;
        FullName = null;
        RoleName = null;
        Token = null;
        OpenShiftSessionId = null;
        IsVendorSuperAdmin = false;
        IsTechnician = false;
        IsPrimaryVendor = false;
    }
}
