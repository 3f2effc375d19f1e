/*
 * Defines the JSON request body for a license check. Each property is pinned by JsonPropertyName
 * to the key the server expects, so renaming a C# property leaves the wire name unchanged.
 */
using System.Text.Json.Serialization;

namespace JallaTec.Models;

/// <summary>
/// Request body sent to the license server.
/// </summary>
public class LicensePayload
{
    /// <summary>
    /// Keys here are PascalCase, unlike the camelCase keys of LicenseResponse, so each attribute
    /// fixes its own name whatever naming policy the serializer uses.
    /// </summary>
    [JsonPropertyName("LicenseKey")]         public string LicenseKey { get; set; }
    [JsonPropertyName("EmailId")]            public string EmailId { get; set; }
    [JsonPropertyName("UniqueId")]           public string UniqueId { get; set; }
    [JsonPropertyName("UniqueIdUninc")]      public string UniqueIdUninc { get; set; }
    [JsonPropertyName("ProductName")]        public string ProductName { get; set; }
    [JsonPropertyName("ProductInstalledVersion")] public string ProductInstalledVersion { get; set; }
    [JsonPropertyName("MachineInfo")]        public string MachineInfo { get; set; }
    [JsonPropertyName("IpAddress")]          public string IpAddress { get; set; }
    [JsonPropertyName("ClientEmail")]        public string ClientEmail { get; set; }
    [JsonPropertyName("UserNameOnDevice")]   public string UserNameOnDevice { get; set; }
    [JsonPropertyName("Remark")]             public string Remark { get; set; }
}
