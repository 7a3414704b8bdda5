/*
 * Interaction severity levels valued 0 to 3, rising from Minor to Contraindicated.
 */
namespace RetailPOS.Domain.Entities;

public enum InteractionSeverity
{
    Minor = 0,
    Moderate = 1,
    Major = 2,
    Contraindicated = 3,
}
