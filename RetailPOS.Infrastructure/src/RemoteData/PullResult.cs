namespace RetailPOS.Infrastructure.RemoteData;

// Outcome of one pull: rows applied and deleted, whether it restarted or hit a model
// mismatch, the cursor reached, and a message.
public sealed record PullResult(int Applied, int Deleted, bool Restarted, bool ModelMismatch,
                                long Cursor, string Message);
