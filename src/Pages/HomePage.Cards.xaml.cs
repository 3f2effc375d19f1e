/*
 * Drives the home page cards. It handles long presses on ping and contact rows, and shows the
 * owner's own position as coordinates and on an embedded OpenStreetMap view. It fills the card of
 * contacts that share automatically, and runs the connect flows from both the + menu and the
 * relationship centre. ShowOnMap prefers the fix held in _myFix over the view model's latest
 * located ping. Both connect flows share ValidateAsync, Revoke and Disconnect, each passing in its
 * own entry, buttons and card.
 */
using System.Globalization;
using JallaTec.Models;
using JallaTec.Services;
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class HomePage : ContentPage
{
    /// <summary>
    /// Last result of the fetch button. It is set back to null when a fetch fails, so the maps then
    /// fall back to the latest located ping.
    /// </summary>
    private DeviceLocation? _myFix;

    /// <summary>
    /// When there is no current localiser, or it gives null for the key, the key itself is shown.
    /// </summary>
    private static string T(string key) => LocStatic.Current?[key] ?? key;
    /// <summary>
    /// Number of the last tapped pill. If it matches no connected contact, the card falls back to
    /// the first one.
    /// </summary>
    private string? _chosenNumber;

    // ── Row holds ───────────────────────────────────────────────────────────────
    private void OnPingHoldPressed(object? sender, EventArgs e)
    {
        // Any earlier hold's token is cancelled before a new one is issued, so a stale long-press
        // task is signalled to stop.
        _longPressCts?.Cancel();
        _longPressCts = new CancellationTokenSource();
        // In selection mode no long-press task starts, though the token is still replaced.
        if ((sender as Button)?.CommandParameter is PingEvent evt && !_vm.IsSelectionMode)
            _ = PingLongPressAsync(evt, _longPressCts.Token);
    }

    private void OnContactHoldPressed(object? sender, EventArgs e)
    {
        _longPressCts?.Cancel();
        _longPressCts = new CancellationTokenSource();
        if ((sender as Button)?.CommandParameter is TrustedContact contact)
            _ = ContactLongPressAsync(contact, _longPressCts.Token);
    }

    // ── Map and the owner's fix ─────────────────────────────────────────────────
    private async void OnFetchLocationClicked(object? sender, EventArgs e)
    {
        _myFix = await _vm.GetMyLocationAsync();
        if (_myFix is null)
        {
            StatusLabel.Text = T("Status_NoFix");
            CoordsPanel.IsVisible = false;
            return;
        }
        // Status_Fix is a format string whose {0} receives the fix time in local time.
        StatusLabel.Text = string.Format(T("Status_Fix"), _myFix.When.ToLocalTime());
        // Invariant culture keeps a dot as the decimal mark, e.g. "59.91273, 10.74609 (±12 m)".
        // The accuracy suffix is left off when accuracy is zero or less.
        CoordsLabel.Text = string.Create(CultureInfo.InvariantCulture, $"{_myFix.Latitude:F5}, {_myFix.Longitude:F5}")
                           + (_myFix.AccuracyMeters > 0 ? $" (±{_myFix.AccuracyMeters:F0} m)" : "");
        CoordsPanel.IsVisible = true;
        ShowOnMap(Map);
    }

    /// <summary>
    /// Reloads the map whenever a map view is resized.
    /// </summary>
    private void OnMapSizeChanged(object? sender, EventArgs e) => ShowOnMap(Map);

    private void OnAboutMapCardSizeChanged(object? sender, EventArgs e) => ShowOnMap(AboutMapCard);

    // The owner's fix, or else the latest located ping, on a web map.
    private void ShowOnMap(WebView view)
    {
        (double Lat, double Lng)? at = _myFix is { } f ? (f.Latitude, f.Longitude)
            : _vm.LatestLocated is { Latitude: double lat, Longitude: double lng } ? (lat, lng) : null;
        // With neither a fix nor a located ping, the view keeps whatever it showed before.
        if (at is not { } p) return;
        // The box spans 0.01° either side of the point, listed west, south, east, north. For lat
        // 59.9 and lng 10.7 it is roughly 10.69,59.89,10.71,59.91, with the marker at the point.
        view.Source = new UrlWebViewSource
        {
            Url = string.Create(CultureInfo.InvariantCulture,
                $"https://www.openstreetmap.org/export/embed.html?bbox={p.Lng - 0.01},{p.Lat - 0.01},{p.Lng + 0.01},{p.Lat + 0.01}&marker={p.Lat},{p.Lng}"),
        };
    }

    // ── Connected card: the contacts that share automatically, and + to connect one ──
    private void UpdateConnectedCard()
    {
        // Only AlwaysAllow and Family contacts count as connected.
        var connected = _vm.Contacts.Where(c => c.Policy is ContactPolicy.AlwaysAllow or ContactPolicy.Family).ToList();
        // The card stays visible even when nobody is connected, with blank name and minutes.
        ConnectedChildCard.IsVisible = ChildIdentityRow.IsVisible = true;
        // Pills are rebuilt on every call, so repeated redraws don't pile up buttons.
        ConnectedChildPill.Clear();
        if (connected.Count == 0)
        {
            ConnectedChildName.Text = ConnectedChildMinutes.Text = "";
            ChildRecurringBadge.IsVisible = ChildAllowUntilBadge.IsVisible = false;
            return;
        }
        foreach (var c in connected)
        {
            var pill = new Button { Text = c.Name };
            // A tap remembers the number and redraws the whole card, pills included.
            pill.Clicked += (_, _) => { _chosenNumber = c.Number; UpdateConnectedCard(); };
            ConnectedChildPill.Add(pill);
        }
        var chosen = connected.FirstOrDefault(c => c.Number == _chosenNumber) ?? connected[0];
        var key = PolicyStore.NormaliseNumber(chosen.Number);
        // Takes the first sent ping in list order that has a latitude and whose normalised peer
        // number matches. Normalising both sides lets differently written numbers match.
        var located = _vm.SentPings.FirstOrDefault(p => p.Latitude is not null && PolicyStore.NormaliseNumber(p.PeerNumber) == key);
        ConnectedChildName.Text = chosen.Name;
        // Minutes are truncated: a result from 125 seconds ago reads "2 minutes ago".
        ConnectedChildMinutes.Text = located?.ResultReceivedAt is DateTime at
            ? $"{(int)(DateTime.UtcNow - at).TotalMinutes} minutes ago"
            : "No location yet";
        ChildRecurringBadge.IsVisible = chosen.IsRecurring;
        ChildRecurringLabel.Text = chosen.RecurringLabel;
        ChildAllowUntilBadge.IsVisible = chosen.IsAllowTimed;
        ChildAllowUntilLabel.Text = chosen.AllowUntilLabel;
    }

    // ── Connect menu (+) and the relationship centre's connect card ────────────
    private void OnAddChildClicked(object? sender, TappedEventArgs e)
    {
        // Revoke and Disconnect stay hidden until a known number is validated.
        ConnectMenuPhoneEntry.Text = "";
        RevokeMenuContactButton.IsVisible = DisconnectMenuContactButton.IsVisible = false;
        ConnectMenuOverlay.IsVisible = true;
    }

    private async void OnConnectMenuValidateClicked(object? sender, EventArgs e)
        => await ValidateAsync(ConnectMenuPhoneEntry, RevokeMenuContactButton, DisconnectMenuContactButton);

    private void OnConnectMenuRevokeClicked(object? sender, EventArgs e) => Revoke(ConnectMenuPhoneEntry, ConnectMenuOverlay);

    private void OnConnectMenuDisconnectClicked(object? sender, EventArgs e) => Disconnect(ConnectMenuPhoneEntry, ConnectMenuOverlay);

    private void OnCloseConnectMenuClicked(object? sender, EventArgs e) => ConnectMenuOverlay.IsVisible = false;

    private async void OnRelationshipCenterValidateClicked(object? sender, EventArgs e)
        => await ValidateAsync(RelationshipCenterPhoneEntry, RelationshipCenterRevokeButton, RelationshipCenterDisconnectButton);

    private void OnRelationshipCenterRevokeClicked(object? sender, EventArgs e) => Revoke(RelationshipCenterPhoneEntry, RelationshipCenterHistoryCard);

    private void OnRelationshipCenterDisconnectClicked(object? sender, EventArgs e) => Disconnect(RelationshipCenterPhoneEntry, RelationshipCenterHistoryCard);

    private void OnRelationshipCenterCancelClicked(object? sender, EventArgs e) => RelationshipCenterHistoryCard.IsVisible = false;

    private void OnCloseRelationshipCenterClicked(object? sender, EventArgs e)
    {
        RelationshipCenterHistoryCard.IsVisible = false;
        // Closing the centre also returns to the Sent tab.
        _vm.ActiveTab = HomeTab.Sent;
    }

    // 🔗 opens the contact's connect card; × hides its action panel.
    private void OnRelationshipCenterConnectContact(object? sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not TrustedContact c) return;
        RelationshipCenterPhoneEntry.Text = c.Number;
        // A contact row shows Revoke and Disconnect at once, without a validate step.
        RelationshipCenterRevokeButton.IsVisible = RelationshipCenterDisconnectButton.IsVisible = true;
        RelationshipCenterHistoryCard.IsVisible = true;
    }

    private void OnRelationshipCenterClearContact(object? sender, EventArgs e)
    {
        // Only hides this contact's action panel; the connect card is left as it is.
        if ((sender as BindableObject)?.BindingContext is TrustedContact c) c.IsActionMenuVisible = false;
    }

    // An empty number is refused; a new one opens its contact page; a known one offers Revoke and Disconnect.
    private async Task ValidateAsync(Entry entry, Button revoke, Button disconnect)
    {
        // At least one digit is needed, so null, blank or letters-only input raises an alert.
        var number = entry.Text?.Trim() ?? "";
        if (!number.Any(char.IsDigit))
        {
            await DisplayAlert(T("Connect"), T("Enter_Phone"), "OK");
            return;
        }
        // A known number keeps the card open and reveals Revoke and Disconnect instead of opening
        // a page.
        if (_vm.FindContact(number) is not null)
        {
            revoke.IsVisible = disconnect.IsVisible = true;
            return;
        }
        // Both connect surfaces close before the new contact's page opens, whichever one called.
        ConnectMenuOverlay.IsVisible = RelationshipCenterHistoryCard.IsVisible = false;
        _vm.OpenContactDetail(new TrustedContact { Number = number });
    }

    private void Revoke(Entry entry, VisualElement card)
    {
        // The entry text is passed untrimmed, unlike in ValidateAsync.
        _vm.Revoke(entry.Text ?? "");
        card.IsVisible = false;
    }

    private void Disconnect(Entry entry, VisualElement card)
    {
        _vm.Disconnect(entry.Text ?? "");
        card.IsVisible = false;
    }

    // ── About overlay ───────────────────────────────────────────────────────────
    private void OnCloseAboutClicked(object? sender, EventArgs e) => _vm.IsAboutOpen = false;

    private async void OnOpenMapsClicked(object? sender, TappedEventArgs e)
    {
        // Only a label with text is opened as a URI. A malformed URI or a launch failure is
        // swallowed, so the tap then does nothing.
        if (sender is Label { Text: { } link })
            try { await Launcher.Default.OpenAsync(new Uri(link)); } catch { }
    }
}
