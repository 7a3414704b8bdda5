/*
 * Storage contract for ZATCA state, keyed by VAT number and environment name.
 */
using System.Threading.Tasks;
using ZatcaPhase2.Models;

namespace ZatcaPhase2.Services;

public interface IZatcaStateStore
{
    Task<ZatcaState> GetStateAsync(string vatNumber, string environment);
    Task SaveStateAsync(ZatcaState state);
}
