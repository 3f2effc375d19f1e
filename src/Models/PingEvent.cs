/*
 * One location request in the history, with its peer, status, any fix, address, distance and
 * bearing, plus display-only properties that bindings read. The plain properties raise no change
 * notifications, so setting Status or a coordinate does not by itself refresh StatusText,
 * StatusColor or StatusBg. Only PhotoBytes, IsSelected and IsActionMenuVisible notify. Their
 * change hooks also raise the computed properties derived from them, so the row's highlight and
 * avatar follow.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JallaTec.Models;

/// <summary>
/// One location request, sent by the owner or received from a peer, with the reply it got.
/// </summary>
public partial class PingEvent : ObservableObject
{
    /// <summary>
    /// A new GUID per instance in 32-hex-digit form without dashes; PingSender passes this id to
    /// the scheduler's one-shot alarm.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CorrelationId { get; set; } = "";
    public PingDirection Direction { get; set; }
    /// <summary>
    /// Starts as UTC now; ReceivedTimelineText converts it with ToLocalTime for display.
    /// </summary>
    public DateTime When { get; set; } = DateTime.UtcNow;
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

    /// <summary>
    /// An open action menu outranks selection, so a selected row with its menu open shows the
    /// lavender tint.
    /// </summary>
    public string RowHighlight => IsActionMenuVisible ? "#EDE3FF" : (IsSelected ? "#E3F2FD" : "#FFFFFF");

    public string DisplayName => string.IsNullOrWhiteSpace(PeerName) ? PeerNumber : PeerName;

    /// <summary>
    /// Trims first so a leading space is not taken as the initial: " anna" gives "A", and a blank
    /// name and number give "?".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(DisplayName) ? "?" : DisplayName.Trim()[..1].ToUpperInvariant();

    private static readonly Color[] AvatarPalette =
    {
        Color.FromArgb("#5C6BC0"), Color.FromArgb("#26A69A"), Color.FromArgb("#EF5350"),
        Color.FromArgb("#AB47BC"), Color.FromArgb("#FFA726"), Color.FromArgb("#42A5F5"),
    };

    /// <summary>A stable colour per peer number for the initial avatar.</summary>
    public Color AvatarColor => AvatarPalette[(int)((uint)PeerNumber.Aggregate(17, (h, c) => h * 31 + c) % AvatarPalette.Length)];

    /// <summary>
    /// True only for a request the owner received and has not answered yet.
    /// </summary>
    public bool IsIncomingPending => Direction == PingDirection.Received && Status == PingStatus.Incoming;

    /// <summary>
    /// Scheduled shows the local hour and minute when ScheduledForUtc is set, e.g. "Scheduled
    /// 14:30"; an undefined enum value falls back to its name.
    /// </summary>
    public string StatusText => Status switch
    {
        PingStatus.Pending => "Waiting for reply",
        PingStatus.Scheduled => ScheduledForUtc is DateTime at ? $"Scheduled {at.ToLocalTime():HH:mm}" : "Scheduled",
        PingStatus.Failed => "Failed",
        PingStatus.Incoming => "Asking you",
        PingStatus.AutoApproved => "Shared automatically",
        PingStatus.Located => "Located",
        PingStatus.Denied => "Declined to share",
        PingStatus.Approved => "You shared",
        PingStatus.Declined => "You declined",
        _ => Status.ToString(),
    };

    /// <summary>
    /// Green for located or shared, red for failed or refused, orange for a request awaiting the
    /// owner, and slate grey for Pending and Scheduled.
    /// </summary>
    public Color StatusColor => Status switch
    {
        PingStatus.Located or PingStatus.AutoApproved or PingStatus.Approved => Color.FromArgb("#2E7D32"),
        PingStatus.Failed or PingStatus.Denied or PingStatus.Declined => Color.FromArgb("#C62828"),
        PingStatus.Incoming => Color.FromArgb("#E65100"),
        _ => Color.FromArgb("#546E7A"),
    };

    /// <summary>
    /// Lighter tints, grouped by status exactly as in StatusColor.
    /// </summary>
    public Color StatusBg => Status switch
    {
        PingStatus.Located or PingStatus.AutoApproved or PingStatus.Approved => Color.FromArgb("#E8F5E9"),
        PingStatus.Failed or PingStatus.Denied or PingStatus.Declined => Color.FromArgb("#FFEBEE"),
        PingStatus.Incoming => Color.FromArgb("#FFF3E0"),
        _ => Color.FromArgb("#ECEFF1"),
    };

    /// <summary>"Asked 14:03 · answered 14:04" for the received list.</summary>
    public string ReceivedTimelineText
        => $"Asked {When.ToLocalTime():HH:mm}"
           + (ResultReceivedAt is DateTime r ? $" · answered {r.ToLocalTime():HH:mm}" : "");

    /// <summary>Optional contact photo (raw bytes); not persisted.</summary>
    [ObservableProperty]
    private byte[]? _photoBytes;

    /// <summary>
    /// An empty array counts as no photo, the same test AvatarSource applies.
    /// </summary>
    public bool HasPhoto => PhotoBytes is { Length: > 0 };

    /// <summary>
    /// Builds a new ImageSource on each read; the factory wraps the same bytes in a fresh
    /// MemoryStream each time the image loads.
    /// </summary>
    public Microsoft.Maui.Controls.ImageSource? AvatarSource
        => PhotoBytes is { Length: > 0 } b
            ? Microsoft.Maui.Controls.ImageSource.FromStream(() => new System.IO.MemoryStream(b))
            : null;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isActionMenuVisible;

    /// <summary>
    /// RowHighlight is computed, so the row restyles only through this explicit notification.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => OnPropertyChanged(nameof(RowHighlight));

    partial void OnIsActionMenuVisibleChanged(bool value) => OnPropertyChanged(nameof(RowHighlight));

    /// <summary>
    /// Both photo-derived properties are raised so the avatar switches between the image and the
    /// initial.
    /// </summary>
    partial void OnPhotoBytesChanged(byte[]? value)
    {
        OnPropertyChanged(nameof(HasPhoto));
        OnPropertyChanged(nameof(AvatarSource));
    }
}
