using System.Text.Json;

namespace PersonalCloud.Server.Services;

/// <summary>
/// Durable outbox of messages for the relay: each item is one JSON file under
/// {basePath}/relay-outbox, written here and sent to the relay by the relay agent, which deletes
/// the file once the relay has taken it.
/// </summary>
public static class RemoteOutboxService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void Enqueue(string basePath, string kind, string token, string? proofToken)
    {
        Write(basePath, new Dictionary<string, object?>
        {
            ["kind"] = kind,
            ["token"] = token,
            ["proofToken"] = proofToken
        });
    }

    internal static void Write(string basePath, Dictionary<string, object?> item)
    {
        var directory = GetDirectory(basePath);
        Directory.CreateDirectory(directory);
        item["id"] = Guid.NewGuid().ToString("N");
        item["createdAtUtc"] = DateTimeOffset.UtcNow;
        var path = Path.Combine(directory, $"{DateTimeOffset.UtcNow.UtcTicks:D20}-{item["id"]}.json");
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(item, JsonOptions));
        File.Move(temporary, path);
    }

    /// <summary>Pending item files, oldest first.</summary>
    internal static IReadOnlyList<string> ListPending(string basePath)
    {
        var directory = GetDirectory(basePath);
        return Directory.Exists(directory)
            ? Directory.GetFiles(directory, "*.json").Order(StringComparer.Ordinal).ToArray()
            : [];
    }

    private static string GetDirectory(string basePath) => Path.Combine(basePath, "relay-outbox");
}
