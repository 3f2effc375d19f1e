/*
 * Receives the license server's JSON reply, mapping camelCase keys through JsonPropertyName; every
 * property is nullable, so a key absent from the reply stays null.
 */
using System.Text.Json.Serialization;

namespace JallaTec.Models;

public class LicenseResponse
{
    [JsonPropertyName("responseResult")]      public string? ResponseResult { get; set; }
    [JsonPropertyName("creditBalance")]       public float? CreditBalance { get; set; }

    [JsonPropertyName("licenseType")]         public string? LicenseType { get; set; }
    /// <summary>
    /// System.Text.Json reads this only from an ISO 8601 date string; any other format makes
    /// deserialization throw.
    /// </summary>
    [JsonPropertyName("licenseValidUpto")]    public DateTime? LicenseValidUpto { get; set; }
    [JsonPropertyName("trialDaysRemaining")]  public int? TrialDaysRemaining { get; set; }
    [JsonPropertyName("message")]             public string? Message { get; set; }
}
