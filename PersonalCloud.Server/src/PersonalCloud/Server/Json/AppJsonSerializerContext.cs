using System.Text.Json;
using System.Text.Json.Serialization;
using PersonalCloud.Server.Models;

namespace PersonalCloud.Server.Json;

// Source-generated metadata for the server's named response types; anonymous responses go through the reflection resolver combined with it.
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(AppUpdateInfo))]
internal sealed partial class AppJsonSerializerContext : JsonSerializerContext;
