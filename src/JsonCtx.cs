using System.Text.Json.Serialization;

// AOT-friendly: compile-time-generated JSON serialization context (source generator).

namespace DaltaZo;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Settings))]
[JsonSerializable(typeof(Session))]
[JsonSerializable(typeof(BackupMeta))]
internal partial class JsonCtx : JsonSerializerContext;
