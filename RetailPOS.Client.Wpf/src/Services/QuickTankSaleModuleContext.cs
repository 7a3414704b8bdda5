/*
 * Holds whether the quick tank sale module is enabled, raising IsEnabledChanged with the new value
 * only when the value really changes.
 */
namespace RetailPOS.Client.Wpf.Services;

public class QuickTankSaleModuleContext
{
    private bool _isEnabled;
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value) return;
            _isEnabled = value;
            IsEnabledChanged?.Invoke(this, value);
        }
    }

    public event EventHandler<bool>? IsEnabledChanged;
}
