#nullable enable


namespace RetailPOS.Domain.Entities
{
    public enum NozzleStatus
    {
        /// <summary>
        /// Active is 0, so an unset nozzle status reads as Active.
        /// </summary>
        Active = 0,
        Inactive = 1,
        UnderMaintenance = 2,
        // Other names the code uses for an active nozzle.
        Available = Active,
        Open = Active,
    }
}
