using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using JallaTec.Models;

namespace JallaTec.Services;

/// <summary>
/// Keeps ping history in memory and stores it as one JSON array under a single preferences key.
/// Every mutation rewrites the whole array and then raises Changed.
/// </summary>
public class PingStore : IPingStore
{
    /// <summary>
    /// Renaming this key makes Load find nothing, so any existing stored history stops loading.
    /// </summary>
    private const string Key = "klocator.history.v1";
    private readonly ISettingsStore _settings;
    private List<PingEvent> _events = new();

    public event EventHandler? Changed;

    public PingStore(ISettingsStore settings)
    {
        _settings = settings;
        Load();
    }

    // DTO so a future schema tweak on PingEvent doesn't silently drop
    // every persisted history row at next launch. Every field on
    // PingEvent is declared here with a safe default; add new fields
    // with explicit defaults and old data keeps loading.
    private sealed class PingEventDto
    {
        public string Id { get; set; } = "";
        public string CorrelationId { get; set; } = "";
        public PingDirection Direction { get; set; }
        public DateTime When { get; set; }
        public string PeerNumber { get; set; } = "";
        public string PeerName { get; set; } = "";
        public bool IsContactSaved { get; set; }
        public PingStatus Status { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? AccuracyMeters { get; set; }
        public string? Address { get; set; }
        public double? DistanceMeters { get; set; }
        public double? BearingDegrees { get; set; }
        public DateTime? ResultReceivedAt { get; set; }
        public DateTime? GpsFixTakenAtUtc { get; set; }
        public bool IsSilent { get; set; }
        public DateTime? ScheduledForUtc { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? Country { get; set; }

        public static PingEventDto FromEvent(PingEvent e) => new()
        {
            Id = e.Id,
            CorrelationId = e.CorrelationId,
            Direction = e.Direction,
            When = e.When,
            PeerNumber = e.PeerNumber,
            PeerName = e.PeerName,
            IsContactSaved = e.IsContactSaved,
            Status = e.Status,
            Latitude = e.Latitude,
            Longitude = e.Longitude,
            AccuracyMeters = e.AccuracyMeters,
            Address = e.Address,
            DistanceMeters = e.DistanceMeters,
            BearingDegrees = e.BearingDegrees,
            ResultReceivedAt = e.ResultReceivedAt,
            GpsFixTakenAtUtc = e.GpsFixTakenAtUtc,
            IsSilent = e.IsSilent,
            ScheduledForUtc = e.ScheduledForUtc,
            City = e.City,
            State = e.State,
            Country = e.Country,
        };

        public PingEvent ToEvent() => new()
        {
            Id = Id,
            CorrelationId = CorrelationId,
            Direction = Direction,
            When = When,
            PeerNumber = PeerNumber,
            PeerName = PeerName,
            IsContactSaved = IsContactSaved,
            Status = Status,
            Latitude = Latitude,
            Longitude = Longitude,
            AccuracyMeters = AccuracyMeters,
            Address = Address,
            DistanceMeters = DistanceMeters,
            BearingDegrees = BearingDegrees,
            ResultReceivedAt = ResultReceivedAt,
            GpsFixTakenAtUtc = GpsFixTakenAtUtc,
            IsSilent = IsSilent,
            ScheduledForUtc = ScheduledForUtc,
            City = City,
            State = State,
            Country = Country,
        };
    }

    private void Load()
    {
        try
        {
            var json = Microsoft.Maui.Storage.Preferences.Get(Key, "");
            if (string.IsNullOrEmpty(json)) { _events = new(); return; }
            // A stored literal "null" deserializes to null and falls back to an empty history.
            _events = JsonSerializer.Deserialize<List<PingEventDto>>(json)?.Select(d => d.ToEvent()).ToList() ?? new();
        }
        catch
        {
            // Unreadable JSON becomes an empty history. The next Persist then overwrites the
            // stored value with whatever the list holds by then.
            _events = new();
        }
    }

    /// <summary>
    /// Enums are written as numbers because no converter is set. Reordering PingDirection or
    /// PingStatus members changes what stored rows mean.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IncludeFields = false,
        WriteIndented = false,
    };

    private void Persist()
    {
        try
        {
            // Deliberately does NOT call Trim() here; Save and Update
            // trim before persisting, so each write is a single JSON
            // round-trip. WhenWritingNull drops the null fields (address,
            // city, state, country, lat/lon/accuracy on in-flight or
            // failed rows) off every serialize, and IncludeFields=false
            // is explicit rather than relying on the default.
            var dtos = _events.Select(PingEventDto.FromEvent).ToList();
            var json = JsonSerializer.Serialize(dtos, JsonOpts);
            Microsoft.Maui.Storage.Preferences.Set(Key, json);
            // Raised synchronously on the caller's thread, and only after the write succeeded. A
            // failed write raises nothing.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch { }
    }

    /// <summary>
    /// Returns a fresh list sorted newest first. The PingEvent objects in it are the ones the store
    /// holds.
    /// </summary>
    public IReadOnlyList<PingEvent> All() => _events.OrderByDescending(e => e.When).ToList();

    public PingEvent? FindByCorrelationId(string correlationId)
    {
        // Null or empty never matches, even rows whose CorrelationId is empty.
        if (string.IsNullOrEmpty(correlationId)) return null;
        return _events.FirstOrDefault(e =>
            string.Equals(e.CorrelationId, correlationId, StringComparison.OrdinalIgnoreCase));
    }

    public void Save(PingEvent evt)
    {
        // No duplicate check here, so saving the same Id twice keeps two rows.
        _events.Add(evt);
        Trim();
        Persist();
    }

    public void Update(PingEvent evt)
    {
        // Works as an upsert. Only the first row with a matching Id is replaced.
        var idx = _events.FindIndex(e => e.Id == evt.Id);
        if (idx >= 0) _events[idx] = evt; else _events.Add(evt);
        Trim();
        Persist();
    }

    public void Delete(string id)
    {
        // Persists and raises Changed even when no row matched.
        _events.RemoveAll(e => e.Id == id);
        Persist();
    }

    // Bulk delete with a single Persist so the change notification
    // fires exactly once however many rows are removed.
    public void DeleteMany(IEnumerable<string> ids)
    {
        // A null or empty id set is a no-op with no Changed event. So is a set where nothing
        // matches.
        if (ids is null) return;
        var set = new System.Collections.Generic.HashSet<string>(ids);
        if (set.Count == 0) return;
        if (_events.RemoveAll(e => set.Contains(e.Id)) > 0)
            Persist();
    }

    public void DeleteAll()
    {
        _events.Clear();
        Persist();
    }

    public int CountSentToday()
    {
        // Use UTC date so a device's local midnight rollover doesn't
        // reset the counter mid-day when the user's clock is in a
        // different zone than the peers they exchange pings with. All
        // persisted timestamps are UTC, so comparing against UTC-today
        // is the only semantically consistent definition.
        var today = DateTime.UtcNow.Date;
        // Compares When's date without checking its Kind, so this relies on stored times being
        // UTC. For example, 23:30 UTC counts toward that UTC day.
        return _events.Count(e => e.Direction == PingDirection.Sent && e.When.Date == today);
    }

    private void Trim()
    {
        // The floor means a HistoryLimit of 0 or 5 still keeps 20 rows.
        var limit = Math.Max(20, _settings.HistoryLimit);
        if (_events.Count <= limit) return;
        // Keeps the newest rows by When and leaves the list ordered newest first. Rows with equal
        // When keep their relative order.
        _events = _events.OrderByDescending(e => e.When).Take(limit).ToList();
    }
}
