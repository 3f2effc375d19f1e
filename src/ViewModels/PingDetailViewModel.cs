/*
 * Shows one stored ping in detail. Shell navigation passes an id to ApplyQueryAttributes, which
 * looks the ping up in the store and sets Ping. Every display string is computed from Ping. The
 * commands open the location in maps, ping the same peer again, delete the ping, or go back.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Models;
using JallaTec.Services;

namespace JallaTec.ViewModels;

/// <summary>One ping in full; opened with the query parameter "id".</summary>
public partial class PingDetailViewModel : ObservableObject, IQueryAttributable
{
    private readonly IPingStore _pings;
    private readonly IAutoPingScheduler _scheduler;
    private readonly PingSender _sender;

    public PingDetailViewModel(IPingStore pings, IAutoPingScheduler scheduler, PingSender sender)
    {
        _pings = pings;
        _scheduler = scheduler;
        _sender = sender;
    }

    /// <summary>
    /// Setting Ping raises change events for the listed computed properties. A new property that
    /// reads Ping has to be added to this list, or the page will not refresh it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Heading), nameof(DirectionText), nameof(TimesText), nameof(HasLocation),
        nameof(CoordinatesText), nameof(AddressText), nameof(DistanceText), nameof(FixAgeText))]
    private PingEvent? _ping;

    public string Heading => Ping is null ? "" : $"{Ping.DisplayName} ({Ping.PeerNumber})";
    public string DirectionText => Ping?.Direction == PingDirection.Received ? "Asked you" : "You asked";
    public bool HasLocation => Ping?.Latitude is not null && Ping.Longitude is not null;

    public string TimesText => Ping is null ? "" :
        (Ping.ScheduledForUtc is DateTime at ? $"Scheduled for {at.ToLocalTime():g}"
            : $"{(Ping.Direction == PingDirection.Received ? "Received" : "Sent")} {Ping.When.ToLocalTime():g}")
        + (Ping.ResultReceivedAt is DateTime r ? $" · answered {r.ToLocalTime():g}" : "");

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator, for example "59.913900,
    /// 10.752200 (±12 m)". The accuracy suffix appears only when the accuracy is above zero.
    /// </summary>
    public string CoordinatesText => !HasLocation ? "" :
        string.Create(CultureInfo.InvariantCulture, $"{Ping!.Latitude:F6}, {Ping.Longitude:F6}")
        + (Ping.AccuracyMeters is > 0 and var acc ? $" (±{acc:F0} m)" : "");

    public string AddressText => Ping is null ? "" :
        Ping.Address ?? string.Join(", ", new[] { Ping.City, Ping.State, Ping.Country }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// 2345.6 m gives "2.3 km" and 850.4 m gives "850 m". These use the current culture, so the
    /// decimal mark can differ.
    /// </summary>
    public string DistanceText => Ping?.DistanceMeters is double d
        ? (d >= 1000 ? $"{d / 1000:F1} km" : $"{d:F0} m") + (Ping.BearingDegrees is double b ? $", bearing {b:F0}°" : "")
        : "";

    public string FixAgeText => Ping?.GpsFixTakenAtUtc is DateTime fix
        ? $"GPS fix {(int)(DateTime.UtcNow - fix).TotalMinutes} min old"
        : "";

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Ids are compared as strings. An id that matches no ping sets Ping to null, which empties
        // every text. A query without "id" leaves Ping as it was.
        if (query.TryGetValue("id", out var id)) Ping = _pings.All().FirstOrDefault(p => p.Id == id?.ToString());
    }

    [RelayCommand]
    private Task OpenInMaps() => !HasLocation ? Task.CompletedTask :
        Launcher.Default.OpenAsync(new Uri(string.Create(CultureInfo.InvariantCulture, $"https://maps.google.com/?q={Ping!.Latitude:F6},{Ping.Longitude:F6}")));

    [RelayCommand]
    private async Task PingAgain()
    {
        // The page navigates back only when SendAsync returns a non-null result.
        if (Ping is not null && await _sender.SendAsync(Ping.PeerNumber, Ping.PeerName) is not null)
            await Shell.Current.GoToAsync("..");
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (Ping is null) return;
        // A ping that is still scheduled also has its one-shot schedule cancelled, so it does not
        // fire after the record is gone.
        if (Ping.Status == PingStatus.Scheduled) _scheduler.CancelOneShot(Ping.Id);
        _pings.Delete(Ping.Id);
        await Shell.Current.GoToAsync("..");
    }

    [RelayCommand] private Task GoBack() => Shell.Current.GoToAsync("..");
}
