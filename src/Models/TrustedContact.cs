using CommunityToolkit.Mvvm.ComponentModel;

namespace JallaTec.Models;

/// <summary>
/// A phone number the owner has personally pre-approved (or blocked) for receiving pings.
/// </summary>
public partial class TrustedContact : ObservableObject
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// New contacts start by asking each time until the owner picks a rule.
    /// </summary>
    public ContactPolicy Policy { get; set; } = ContactPolicy.AskEachTime;
    public bool NotifyOnAutoSend { get; set; } = true;
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastRequestAt { get; set; }
    public int RequestCount { get; set; }

    /// <summary>
    /// 0 = no recurring auto-ping. Otherwise interval minutes (e.g. 60 = every 1 hour).
    /// </summary>
    public int AutoPingIntervalMinutes { get; set; }

    /// <summary>UTC timestamp of the most recent recurring auto-ping we generated for this contact.</summary>
    public DateTime? LastAutoPingAtUtc { get; set; }

    /// <summary>Number of consecutive location fetches that failed for this contact. Reset on success.</summary>
    public int ConsecutiveAutoPingFails { get; set; }

    /// <summary>SOS bypass: UTC timestamp of last SOS reply sent (for rate limiting)</summary>
    public DateTime? LastSosSentAtUtc { get; set; }

    /// <summary>
    /// Timed-allow window. When set with <see cref="Policy"/> = <see cref="ContactPolicy.AlwaysAllow"/>,
    /// the allow-silently mode expires at this UTC time. Null = permanent allow (or no allow at all).
    /// Optional on purpose: pre-existing contacts.json entries deserialize without this property.
    /// </summary>
    public DateTime? AllowUntilUtc { get; set; }

    /// <summary>
    /// The action menu colour wins over the newly-arrived colour, which wins over plain white. Both
    /// inputs are generated properties whose change handlers below re-raise this property.
    /// </summary>
    public string RowHighlight => IsActionMenuVisible ? "#EDE3FF" : (IsNewlyArrived ? "#FFF59D" : "#FFFFFF");

    /// <summary>True when this contact has any recurring ping schedule configured.</summary>
    public bool IsRecurring => AutoPingIntervalMinutes > 0;

    /// <summary>Short label for the recurring badge: "", "🔁 10m", "🔁 1h", "🔁 4h", "🔁 1d".</summary>
    public string RecurringLabel => AutoPingIntervalMinutes switch
    {
        <= 0   => "",
        10     => "🔁 10m",
        60     => "🔁 1h",
        240    => "🔁 4h",
        1440   => "🔁 1d",
        10080  => "🔁 7d",
        21600  => "🔁 15d",
        _      => $"🔁 {AutoPingIntervalMinutes}m"
    };

    /// <summary>True when an Allow-silently window is currently active (not yet expired).</summary>
    public bool IsAllowTimed => Policy == ContactPolicy.AlwaysAllow
                                && AllowUntilUtc.HasValue
                                && AllowUntilUtc.Value > DateTime.UtcNow;

    /// <summary>
    /// Short badge for the timed-allow expiry, shown to the owner so a silent-allow window is
    /// never a mystery: "⏱ until 14:30" for today, "⏱ until Tue 9 Jun 14:30" otherwise.
    /// Empty when the contact is not currently in a timed-allow window.
    /// </summary>
    public string AllowUntilLabel
    {
        get
        {
            // Expiry raises no change notification, so this label and the summaries only update
            // when they are read again after the window ends.
            if (!IsAllowTimed) return "";
            // The null-forgiving operator holds because IsAllowTimed already required
            // AllowUntilUtc to have a value.
            var local = AllowUntilUtc!.Value.ToLocalTime();
            // The comparison is on local calendar dates. An expiry at 14:30 tomorrow gets the
            // weekday form even if it is under 24 hours away.
            return local.Date == DateTime.Now.Date
                ? $"⏱ until {local:HH:mm}"
                : $"⏱ until {local:ddd d MMM HH:mm}";
        }
    }

    /// <summary>What the contact's rule does with its requests, for the row's action panel.</summary>
    public string PolicySummary => Policy switch
    {
        ContactPolicy.AlwaysAllow => IsAllowTimed ? "Gets your location automatically until the time set." : "Gets your location automatically.",
        ContactPolicy.Family => "Family: gets your location automatically, SOS included.",
        ContactPolicy.Block => "Every request is declined.",
        _ => "You are asked each time.",
    };

    /// <summary>The rule and how often the contact has asked, e.g. "⭐ Always allow · asked 3 times".</summary>
    public string RelationshipStatusLabel => (Policy switch
    {
        ContactPolicy.AlwaysAllow => "⭐ Always allow",
        ContactPolicy.Family => "🚨 Family",
        ContactPolicy.Block => "🔕 Always deny",
        _ => "⌛ Ask each time",
    }) + (RequestCount > 0 ? $" · asked {RequestCount} times" : "");

    /// <summary>Optional contact photo (raw bytes).</summary>
    [ObservableProperty]
    private byte[]? _photoBytes;

    /// <summary>True when the contact has a photo the owner can see in the list.</summary>
    public bool HasPhoto => PhotoBytes is { Length: > 0 };

    /// <summary>
    /// Avatar image for the contact list (photo bytes → ImageSource). Null when no photo, so the
    /// list falls back to the avatar initial. Change notification is raised when PhotoBytes changes.
    /// </summary>
    public Microsoft.Maui.Controls.ImageSource? AvatarSource
        => PhotoBytes is { Length: > 0 } b
            ? Microsoft.Maui.Controls.ImageSource.FromStream(() => new System.IO.MemoryStream(b))
            : null;

    /// <summary>
    /// Setting this raises RowHighlight through OnIsNewlyArrivedChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isNewlyArrived;

    [ObservableProperty]
    private bool _isActionMenuVisible;
}

public partial class TrustedContact
{
    /// <summary>
    /// RowHighlight is computed and has no notification of its own. Without these calls the row
    /// colour would not refresh when either flag changes.
    /// </summary>
    partial void OnIsNewlyArrivedChanged(bool value)
    {
        OnPropertyChanged(nameof(RowHighlight));
    }

    partial void OnIsActionMenuVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(RowHighlight));
    }

    /// <summary>
    /// HasPhoto and AvatarSource both derive from PhotoBytes, so both are re-raised whenever the
    /// bytes are replaced or cleared.
    /// </summary>
    partial void OnPhotoBytesChanged(byte[]? value)
    {
        OnPropertyChanged(nameof(HasPhoto));
        OnPropertyChanged(nameof(AvatarSource));
    }
}
