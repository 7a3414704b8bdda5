/*
 * Holds one shared switch, on by default, and raises Changed with the new value only when an
 * assignment actually changes it.
 */
namespace RetailPOS.Client.Wpf.Services;

public class FuelWorkflowModeContext
{
    private bool _bubbleSheetsEnabled = true;

    public bool BubbleSheetsEnabled
    {
        get => _bubbleSheetsEnabled;
        set
        {
            if (_bubbleSheetsEnabled == value) return;
            _bubbleSheetsEnabled = value;
            Changed?.Invoke(this, value);
        }
    }

    public event EventHandler<bool>? Changed;
}
