namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// The text a screen shows for a failed action: the innermost exception's message (a database
/// error wraps the real reason), translated into the running language.
/// </summary>
public static class UserMessage
{
    public static string From(Exception ex)
    {
        var inner = ex;
        while (inner is AggregateException { InnerExceptions.Count: 1 } agg) inner = agg.InnerExceptions[0];
        while (inner.InnerException is not null) inner = inner.InnerException;
        var text = string.IsNullOrWhiteSpace(inner.Message) ? ex.Message : inner.Message;
        return MessageTranslator.Translate(text);
    }
}
