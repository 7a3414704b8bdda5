using System.Text.Json.Serialization;
namespace RetailPOS.Updater
{
    [JsonSerializable(typeof(global::RetailPOS.Updater.Journal))]
    [JsonSerializable(typeof(global::RetailPOS.Updater.PackageManifest))]
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
    internal partial class UpdaterJson : JsonSerializerContext
    {
    }
}
