/*
 * Interfaces for the three stores the pages, view models and services share: the owner's settings,
 * the ping history, and the per-contact rules with the block list.
 */
using JallaTec.Models;

namespace JallaTec.Services;

/// <summary>The owner's settings; see <see cref="SettingsStore"/>.</summary>
public interface ISettingsStore
{
    bool OnboardingCompleted { get; set; }
    AppThemePreference Theme { get; set; }
    ContactPolicy DefaultIncomingPolicy { get; set; }
    LocationAccuracy Accuracy { get; set; }
    int HistoryLimit { get; set; }
    int FreeDailyPingLimit { get; set; }
    bool IsPro { get; set; }
    bool IsTestProEnabled { get; set; }
    string? MyDisplayName { get; set; }
    bool PrivacyMuteEnabled { get; set; }
    DateTime? PrivacyMuteUntil { get; set; }
    bool IsCurrentlyMuted { get; }
    void EnableMute(TimeSpan? duration);
    void DisableMute();
}

/// <summary>The ping history; see <see cref="PingStore"/>.</summary>
public interface IPingStore
{
    /// <summary>
    /// Lists can subscribe here to reload when the history changes.
    /// </summary>
    event EventHandler? Changed;
    IReadOnlyList<PingEvent> All();
    /// <summary>
    /// Matches a reply to its request by the id that PingSender put into the outgoing SMS; null
    /// when there is no match.
    /// </summary>
    PingEvent? FindByCorrelationId(string correlationId);
    void Save(PingEvent evt);
    void Update(PingEvent evt);
    void Delete(string id);
    void DeleteMany(IEnumerable<string> ids);
    void DeleteAll();
    /// <summary>
    /// PingSender compares this with FreeDailyPingLimit to stop sends from an unlicensed app.
    /// </summary>
    int CountSentToday();
}

/// <summary>The per-contact rules and the block list; see <see cref="PolicyStore"/>.</summary>
public interface IPolicyStore
{
    event EventHandler? Changed;
    IReadOnlyList<TrustedContact> TrustedContacts { get; }
    IReadOnlyList<BlockedContact> BlockedContacts { get; }
    ContactPolicy PolicyFor(string number);
    bool IsBlocked(string number);
    bool IsTrusted(string number);
    /// <summary>
    /// Both setters assign a contact's rule; SetTrustWithDuration also takes an optional UTC end
    /// for the allowance.
    /// </summary>
    void SetTrust(string number, string? name, ContactPolicy policy, bool notifyOnAutoSend = true);
    void SetTrustWithDuration(string number, string? name, ContactPolicy policy, DateTime? allowUntilUtc, bool notifyOnAutoSend = true);
    void RemoveTrust(string number);
    void Block(string number, string? name);
    void Unblock(string number);
    void IncrementSilentDrop(string number);
    void RecordIncomingRequest(string number);
    void SetAutoPingInterval(string number, int minutes);
    void RecordAutoPingResult(string number, bool success);
    void RecordSosSent(string number);
    bool IsSosThrottled(string number);
}
