namespace JallaTec.Models;

/// <summary>
/// BlockedAt defaults to the moment the object is created, in UTC.
/// </summary>
public class BlockedContact
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime BlockedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// How many pings were silently dropped from this number since it was blocked.
    /// </summary>
    public int SilentDropCount { get; set; }
}
