namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Background service that runs automated db tasks and logs activity.
/// </summary>
public interface IAutomationBackgroundService
{
    /// <summary>
    /// Start and Stop bracket the automation loop for the app's lifetime.
    /// </summary>
    void Start();
    void Stop();
}
