namespace ZatcaPhase2.Models;

public enum ZatcaEnvironment { Sandbox, Simulation, Production }

// Repeats ZatcaEnvironmentExtensions.Name in Models/Core.cs, which holds the fuller class.
#if LEGACY_DUPLICATE
public static class ZatcaEnvironmentExtensions
{
    /// <summary>
    /// These lowercase names become folder names, so changing one moves where existing files are
    /// found.
    /// </summary>
    public static string Name(this ZatcaEnvironment env) => env switch
    {
        ZatcaEnvironment.Sandbox => "sandbox",
        ZatcaEnvironment.Simulation => "simulation",
        ZatcaEnvironment.Production => "production",
        _ => throw new ArgumentOutOfRangeException(nameof(env))
    };
}
#endif
