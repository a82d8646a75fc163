namespace DaltaZo;

[System.Text.Json.Serialization.JsonSerializable(typeof(LicenseStored))]
internal partial class LicenseJson : System.Text.Json.Serialization.JsonSerializerContext
{
}
