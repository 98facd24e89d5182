namespace PersonalCloud.Server.Services;

/// <summary>
/// Only registered (Program.2); no member of it is called anywhere.
/// </summary>
public sealed class TransferReceiptService;
