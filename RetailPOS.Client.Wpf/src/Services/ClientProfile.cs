/*
 * A saved database connection with a display name; a new one gets a 32-hex-digit Guid id and a UTC
 * creation time, and LastUsedAt stays null until the profile is used.
 */
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Client.Wpf.Services;

public class ClientProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public DatabaseConnectionSettings Connection { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsedAt { get; set; }
}
