namespace RetailPOS.Network.ServerSetup;

using System.Text.RegularExpressions;

/// <summary>
/// Builds T-SQL for the prepare step. CREATE DATABASE and CREATE LOGIN take no
/// parameters, so the only safe route for identifiers and the password is to escape
/// them: a name goes through <see cref="QuoteName"/>, the password through <see cref="QuoteLiteral"/>.
///
/// Names are checked against a strict pattern first; escaping is the second line of defence.
/// </summary>
public static class SqlScripts
{
    /// <summary>
    /// The first character must be a letter or underscore, followed by up to 62 letters, digits, _
    /// - or ., so 63 characters at most. For example, retailpos_app passes and 1pos fails.
    /// </summary>
    private static readonly Regex SafeName = new(@"^[A-Za-z_][A-Za-z0-9_\-\.]{0,62}$", RegexOptions.Compiled);

    /// <summary>[name] with ] doubled up so it cannot end the identifier.</summary>
    public static string QuoteName(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>N'value' with ' doubled up so it cannot end the string.</summary>
    public static string QuoteLiteral(string value) => "N'" + value.Replace("'", "''") + "'";

    public static bool IsValidName(string name) => !string.IsNullOrEmpty(name) && SafeName.IsMatch(name);

    public static string DatabaseExists(string database) =>
        $"SELECT COUNT(*) FROM sys.databases WHERE name = {QuoteLiteral(database)}";

    /// <summary>
    /// The DB_ID guard makes this a no-op if the database already exists by the time it runs.
    /// </summary>
    public static string CreateDatabase(string database) =>
        $"IF DB_ID({QuoteLiteral(database)}) IS NULL CREATE DATABASE {QuoteName(database)}";

    public static string LoginExists(string login) =>
        $"SELECT COUNT(*) FROM sys.server_principals WHERE name = {QuoteLiteral(login)}";

    /// <summary>
    /// Creates the login with the given password, or resets the password of an
    /// existing one.
    /// Policy/expiration are off because the password is machine generated.
    /// </summary>
    public static string EnsureLogin(string login, string password)
    {
        var name = QuoteName(login);
        var pass = QuoteLiteral(password);
        // The ELSE branch resets an existing login's password, so every live run sets it again.
        // DEFAULT_DATABASE is only set on create.
        return
$@"IF SUSER_ID({QuoteLiteral(login)}) IS NULL
    CREATE LOGIN {name} WITH PASSWORD = {pass}, CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF, DEFAULT_DATABASE = [master]
ELSE
    ALTER LOGIN {name} WITH PASSWORD = {pass}, CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF";
    }

    /// <summary>Gives the login owner rights inside the POS database only, and nowhere else.</summary>
    public static string GrantDatabaseOwner(string database, string login) =>
$@"USE {QuoteName(database)};
IF USER_ID({QuoteLiteral(login)}) IS NULL CREATE USER {QuoteName(login)} FOR LOGIN {QuoteName(login)};
ALTER ROLE [db_owner] ADD MEMBER {QuoteName(login)};";

    /// <summary>
    /// Gives 1 when the login's user is in db_owner. The user is matched by the login's name, which
    /// holds because GrantDatabaseOwner creates the user under that name.
    /// </summary>
    public static string IsMember(string database, string login) =>
$@"USE {QuoteName(database)};
SELECT COUNT(*) FROM sys.database_role_members m
JOIN sys.database_principals r ON r.principal_id = m.role_principal_id AND r.name = N'db_owner'
JOIN sys.database_principals u ON u.principal_id = m.member_principal_id AND u.name = {QuoteLiteral(login)}";
}
