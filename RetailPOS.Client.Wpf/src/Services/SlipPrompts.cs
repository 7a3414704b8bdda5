using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Asks for a new credit vehicle from the slip entry screen: an existing customer picked from the
/// list or a new customer's name typed in, a phone and the plate number. Null when cancelled.
/// </summary>
public static class QuickVehiclePrompt
{
    public static QuickCreditVehicleDto? Ask(IReadOnlyList<CustomerListItemDto> customers, LocalizationService loc)
    {
        // Editable: a name that matches no listed customer is sent as a new customer.
        var customerBox = new ComboBox
        {
            ItemsSource = customers,
            DisplayMemberPath = nameof(CustomerListItemDto.Name),
            IsEditable = true,
            Margin = new Thickness(0, 2, 0, 0),
        };
        var phoneBox = new TextBox { Margin = new Thickness(0, 2, 0, 0) };
        var plateBox = new TextBox { Margin = new Thickness(0, 2, 0, 0) };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Customer (pick one or type a new name)" });
        panel.Children.Add(customerBox);
        panel.Children.Add(new TextBlock { Text = "Phone", Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(phoneBox);
        panel.Children.Add(new TextBlock { Text = "Plate number", Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(plateBox);

        var ok = PromptWindow.Show("New credit vehicle", panel, "Save", loc["Common.Cancel"], loc.IsRightToLeft,
            () => plateBox.Text.Trim().Length > 0 && customerBox.Text.Trim().Length > 0, plateBox);
        if (!ok) return null;

        var picked = customerBox.SelectedItem as CustomerListItemDto
                     ?? customers.FirstOrDefault(c => string.Equals(c.Name, customerBox.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        var phone = string.IsNullOrWhiteSpace(phoneBox.Text) ? null : phoneBox.Text.Trim();
        return picked is not null
            ? new QuickCreditVehicleDto(picked.Id, null, phone, plateBox.Text.Trim())
            : new QuickCreditVehicleDto(null, customerBox.Text.Trim(), phone, plateBox.Text.Trim());
    }
}

/// <summary>
/// Takes the driver's signature on screen for a credit slip and keeps it as a PNG in the
/// attachment store; gives back the stored file's path, or null when cancelled or left blank.
/// </summary>
public static class SignaturePad
{
    public static string? Ask(string caption)
    {
        var ink = new InkCanvas { Width = 420, Height = 180, Background = Brushes.White };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = caption, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = ink });
        var clear = new Button { Content = "Clear", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        clear.Click += (_, _) => ink.Strokes.Clear();
        panel.Children.Add(clear);

        if (!PromptWindow.Show("Signature", panel, "Save", "Cancel", false, () => ink.Strokes.Count > 0, clear))
            return null;

        var bitmap = new RenderTargetBitmap((int)ink.ActualWidth, (int)ink.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(ink);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var temp = Path.Combine(Path.GetTempPath(), $"signature-{Guid.NewGuid():N}.png");
        try
        {
            using (var file = File.Create(temp)) encoder.Save(file);
            return AttachmentStore.Save(temp, "Signatures");
        }
        finally
        {
            File.Delete(temp);
        }
    }
}
