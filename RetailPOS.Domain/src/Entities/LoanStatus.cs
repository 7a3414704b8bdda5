#nullable enable


namespace RetailPOS.Domain.Entities
{
    /// <summary>Lifecycle of an employee loan: still being recovered via payroll, or fully settled.</summary>
    public enum LoanStatus
    {
        /// <summary>
        /// Active is 0, the default for an unset loan status.
        /// </summary>
        Active = 0,
        Completed = 1,
        // Other names the services use for the same two states.
        Outstanding = Active,
        Repaid = Completed,
        FullyRepaid = Completed,
    }
}
