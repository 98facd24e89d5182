namespace PersonalCloud.Server.Services;

public static class MobileReceiptStore
{
    /// <summary>
    /// Text fit to show on a page: control characters dropped, trimmed, cut to maximumLength; null
    /// when nothing is left.
    /// </summary>
    public static string? SanitizeDisplayText(string? value, int maximumLength)
    {
        var cleaned = new string((value ?? string.Empty).Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (cleaned.Length > maximumLength)
        {
            cleaned = cleaned[..maximumLength].TrimEnd();
        }

        return cleaned.Length == 0 ? null : cleaned;
    }
}
