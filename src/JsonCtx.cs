using System.Text.Json.Serialization;

// AOT-friendly: compile-time-generated JSON serialization context (source generator).

namespace DaltaZo;

[JsonSerializable(typeof(Settings))]
[JsonSerializable(typeof(Session))]
[JsonSerializable(typeof(BackupMeta))]
internal partial class JsonCtx : JsonSerializerContext;
