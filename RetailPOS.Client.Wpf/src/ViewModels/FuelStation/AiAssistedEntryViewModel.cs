/*
 * Lets an operator send a document photo for extraction, check the prefilled expense fields, and
 * then either apply the result as an expense or reject it. SetSelectedImage stores the photo.
 * ExtractAsync sends it and records the returned log id, confidence and fields.
 * ApplyAsExpenseAsync or RejectCurrentAsync then acts on that log id and calls ResetForm.
 * CurrentLogId is the state that links these steps, so an extraction must succeed before apply or
 * reject can do anything. The pending-review list is reloaded at startup and after each successful
 * extract, apply or reject.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class AiAssistedEntryViewModel : ObservableObject
{
    private readonly IDocumentExtractionApiClient _extractionApi;
    private readonly IExpenseApiClient _expenseApi;
    private readonly PermissionContext _permissions;

    /// <summary>
    /// The first entry is the default selection. IsExpenseVoucherSelected and ExtractAsync compare
    /// against this exact string, so renaming it changes which type can be extracted.
    /// </summary>
    public string[] DocumentTypeOptions { get; } = ["ExpenseVoucher", "TankReceipt", "ShiftSheet", "CreditSlip"];
    public ObservableCollection<ExpenseCategoryDto> CategoryOptions { get; } = [];
    public ObservableCollection<DocumentExtractionLogDto> PendingReview { get; } = [];

    /// <summary>
    /// Non-nullable but only assigned in the constructor, from the first entry of
    /// DocumentTypeOptions.
    /// </summary>
    [ObservableProperty] private string selectedDocumentType;
    [ObservableProperty] private byte[]? selectedImageBytes;
    [ObservableProperty] private string? selectedImageMimeType;
    [ObservableProperty] private string? selectedImagePath;
    /// <summary>
    /// Null means there is no extraction to act on; both apply and reject check this before calling
    /// the service.
    /// </summary>
    [ObservableProperty] private int? currentLogId;
    /// <summary>
    /// Stays null when the service returns no score, and the status message then leaves out the
    /// percentage.
    /// </summary>
    [ObservableProperty] private decimal? confidenceScore;
    public ObservableCollection<KeyValuePair<string, string>> ExtractedFieldsDisplay { get; } = [];

    [ObservableProperty] private DateTime expenseDate = DateTime.Today;
    [ObservableProperty] private string expenseType = string.Empty;
    [ObservableProperty] private ExpenseCategoryDto? selectedCategory;
    [ObservableProperty] private string paidTo = string.Empty;
    [ObservableProperty] private decimal amount;
    /// <summary>
    /// ResetForm does not clear this, so the last chosen payment mode carries over to the next
    /// document.
    /// </summary>
    [ObservableProperty] private string paymentMode = "Cash";

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public AiAssistedEntryViewModel(
        IDocumentExtractionApiClient extractionApi,
        IExpenseApiClient expenseApi,
        PermissionContext permissions)
    {
        _extractionApi = extractionApi;
        _expenseApi = expenseApi;
        _permissions = permissions;
        // Assigning through the property raises change notification, so
        // OnSelectedDocumentTypeChanged runs and IsExpenseVoucherSelected updates.
        SelectedDocumentType = DocumentTypeOptions[0];
        // Started without awaiting, so categories and the pending list fill in after the
        // constructor returns.
        _ = InitializeAsync();
    }

    public bool IsExpenseVoucherSelected => SelectedDocumentType == "ExpenseVoucher";

    /// <summary>
    /// IsExpenseVoucherSelected is computed, so it raises no notification of its own; this forwards
    /// the change.
    /// </summary>
    partial void OnSelectedDocumentTypeChanged(string value) => OnPropertyChanged(nameof(IsExpenseVoucherSelected));

    private async Task InitializeAsync()
    {
        var categories = await _expenseApi.GetCategoriesAsync();
        // Clearing and refilling keeps the same collection instance that the view is bound to.
        CategoryOptions.Clear();
        foreach (var cat in categories) CategoryOptions.Add(cat);
        await LoadPendingReviewAsync();
    }

    /// <summary>Called by the view when the operator picks an image file.</summary>
    public void SetSelectedImage(byte[] bytes, string mimeType, string displayPath)
    {
        SelectedImageBytes = bytes;
        SelectedImageMimeType = mimeType;
        SelectedImagePath = displayPath;
        // Clears the old status, but a previous CurrentLogId and the prefilled fields stay until
        // ResetForm runs.
        StatusMessage = null;
    }

    [RelayCommand]
    private async Task ExtractAsync()
    {
        // The guards run in order (photo, document type, permission), and each returns before
        // IsBusy is set.
        if (SelectedImageBytes is null || SelectedImageMimeType is null)
        {
            StatusMessage = "Select a photo first.";
            return;
        }

        // Only Expense Voucher has a real apply endpoint wired up right now - don't run an extraction
        // whose result this screen can't actually do anything with.
        if (SelectedDocumentType != "ExpenseVoucher")
        {
            StatusMessage = $"AI-assisted entry for {SelectedDocumentType} isn't wired up to apply yet - only Expense Voucher can be applied automatically right now. Enter this one manually instead.";
            return;
        }

        if (!_permissions.CanAdd(PermissionModule.EXP))
        {
            StatusMessage = "You don't have permission to add expenses.";
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _extractionApi.ExtractAsync(new ExtractDocumentRequestDto(
                SelectedImageBytes, SelectedImageMimeType, SelectedDocumentType));

            // A failed result leaves the previous log id and form values untouched.
            if (!result.Success)
            {
                StatusMessage = $"Extraction failed: {result.ErrorMessage}";
                return;
            }

            CurrentLogId = result.LogId;
            ConfidenceScore = result.ConfidenceScore;

            ExtractedFieldsDisplay.Clear();
            foreach (var kvp in result.ExtractedFields) ExtractedFieldsDisplay.Add(kvp);

            // Only prefill a field the model actually returned - never overwrite something the operator
            // already typed in with a blank.
            if (SelectedDocumentType == "ExpenseVoucher") PrefillExpenseFromExtraction(result.ExtractedFields);

            // P0 rounds to whole percent, so a score of 0.87 shows as about 87%.
            StatusMessage = ConfidenceScore.HasValue
                ? $"Extracted (confidence {ConfidenceScore:P0}) - review every field below before applying, nothing is saved yet."
                : "Extracted - review every field below before applying, nothing is saved yet.";

            await LoadPendingReviewAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Extraction failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void PrefillExpenseFromExtraction(Dictionary<string, string> fields)
    {
        // A missing key or a value that fails to parse leaves the current field as it is. Amount
        // and date use current-culture TryParse, so under en-US "1,250.50" becomes 1250.50.
        if (fields.TryGetValue("expense_type", out var type) && !string.IsNullOrWhiteSpace(type)) ExpenseType = type;
        if (fields.TryGetValue("paid_to", out var paidTo) && !string.IsNullOrWhiteSpace(paidTo)) PaidTo = paidTo;
        if (fields.TryGetValue("amount", out var amountText) && decimal.TryParse(amountText, out var parsedAmount)) Amount = parsedAmount;
        if (fields.TryGetValue("date", out var dateText) && DateTime.TryParse(dateText, out var parsedDate)) ExpenseDate = parsedDate;
    }

    [RelayCommand]
    private async Task ApplyAsExpenseAsync()
    {
        // Permission is checked here again, independently of the check made before extraction.
        if (!_permissions.CanAdd(PermissionModule.EXP))
        {
            StatusMessage = "You don't have permission to add expenses.";
            return;
        }

        if (CurrentLogId is null) { StatusMessage = "Extract a document first."; return; }
        if (SelectedCategory is null) { StatusMessage = "Select a category."; return; }
        // Zero fails this check, so a form left at its reset amount cannot be applied.
        if (string.IsNullOrWhiteSpace(ExpenseType) || string.IsNullOrWhiteSpace(PaidTo) || Amount <= 0)
        {
            StatusMessage = "Expense type, paid to, and a positive amount are all required.";
            return;
        }
        // Compares against midnight today, so a parsed date for today that carries a later time of
        // day is treated as future.
        if (ExpenseDate > DateTime.Today)
        {
            StatusMessage = "Expense date cannot be in the future.";
            return;
        }

        IsBusy = true;
        try
        {
            // Text fields are trimmed only in the request; the bound properties keep what the
            // operator typed.
            await _extractionApi.ApplyAsExpenseAsync(new ApplyExtractionAsExpenseDto(
                CurrentLogId.Value, ExpenseDate, ExpenseType.Trim(), SelectedCategory.Id, PaidTo.Trim(), Amount, PaymentMode));

            StatusMessage = "Applied - recorded as a real expense.";
            // Clearing CurrentLogId means the same log cannot be applied again from this form.
            ResetForm();
            await LoadPendingReviewAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not apply: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RejectCurrentAsync()
    {
        // Returns without a status message, unlike apply.
        if (CurrentLogId is null) return;

        IsBusy = true;
        // A failed reject leaves the form as it is and reports the error in the status message.
        try
        {
            // The reason text sent with every reject from this screen is fixed.
            await _extractionApi.RejectAsync(new RejectExtractionDto(CurrentLogId.Value, "Rejected after review - extraction was not usable."));
            StatusMessage = "Rejected. The photo stays on file - enter this one manually instead.";
            ResetForm();
            await LoadPendingReviewAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not reject: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoadPendingReviewAsync()
    {
        // Has no error handling of its own. When called from extract, apply or reject, a failure
        // here lands in their catch blocks and is reported with their messages.
        var items = await _extractionApi.GetPendingReviewAsync();
        PendingReview.Clear();
        foreach (var item in items) PendingReview.Add(item);
    }

    /// <summary>
    /// Leaves the document type, category and payment mode as selected, so repeated entries of the
    /// same kind need fewer clicks.
    /// </summary>
    private void ResetForm()
    {
        SelectedImageBytes = null;
        SelectedImageMimeType = null;
        SelectedImagePath = null;
        CurrentLogId = null;
        ConfidenceScore = null;
        ExtractedFieldsDisplay.Clear();
        ExpenseType = string.Empty;
        PaidTo = string.Empty;
        Amount = 0;
        ExpenseDate = DateTime.Today;
    }
}
