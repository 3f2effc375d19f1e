/*
 * Edits the rule, auto-ping interval and immediate pings for one phone number. The number arrives
 * as a query parameter, and RefreshContact loads the saved contact or builds an unsaved one from
 * the phone's contacts. Each command writes to the policy store or scheduler first and then calls
 * RefreshContact, so Contact and every property derived from it show the stored state again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Models;
using JallaTec.Services;

namespace JallaTec.ViewModels;

/// <summary>One contact's rule, auto-ping and pings; opened with the query parameter "number".</summary>
public partial class ContactPolicyViewModel : ObservableObject, IQueryAttributable
{
    private readonly IPolicyStore _policy;
    private readonly IContactsService _contacts;
    private readonly IAutoPingScheduler _scheduler;
    private readonly PingSender _sender;
    /// <summary>
    /// The number as received in the query; all lookups normalise it.
    /// </summary>
    private string _number = "";

    public ContactPolicyViewModel(IPolicyStore policy, IContactsService contacts, IAutoPingScheduler scheduler, PingSender sender)
    {
        _policy = policy;
        _contacts = contacts;
        _scheduler = scheduler;
        _sender = sender;
    }

    /// <summary>
    /// Replacing Contact raises change events for the derived properties listed here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAskEachTime), nameof(IsAlwaysAllow), nameof(IsFamily), nameof(IsAlwaysDeny),
        nameof(AutoPingShortLabel), nameof(AutoPingHint))]
    private TrustedContact _contact = new();

    [ObservableProperty]
    private bool _isNewContact;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _busyMessage = "";

    public bool IsAskEachTime => Contact.Policy == ContactPolicy.AskEachTime;
    public bool IsAlwaysAllow => Contact.Policy == ContactPolicy.AlwaysAllow;
    public bool IsFamily => Contact.Policy == ContactPolicy.Family;
    public bool IsAlwaysDeny => Contact.Policy == ContactPolicy.Block;

    public string AutoPingShortLabel => Contact.IsRecurring ? Contact.RecurringLabel : "Off";

    /// <summary>
    /// The label has its leading "🔁 " prefix removed before it is put into the sentence.
    /// </summary>
    public string AutoPingHint => Contact.IsRecurring
        ? $"Asks for {Contact.Name}'s location every {Contact.RecurringLabel.Replace("🔁 ", "")}."
        : "Auto-ping is off.";

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A null value becomes an empty number, which RefreshContact ignores.
        if (query.TryGetValue("number", out var number)) _number = number?.ToString() ?? "";
        RefreshContact();
    }

    /// <summary>Reloads the contact from the store, or names a new one from the phone's contacts.</summary>
    public async void RefreshContact()
    {
        // With no number there is nothing to load, and Contact stays as it is.
        if (string.IsNullOrEmpty(_number)) return;
        var key = PolicyStore.NormaliseNumber(_number);
        var saved = _policy.TrustedContacts.FirstOrDefault(t => PolicyStore.NormaliseNumber(t.Number) == key);
        IsNewContact = saved is null;
        // An unsaved contact is named from the phone's contacts, or by its own number, and is not
        // stored until a rule is set.
        Contact = saved ?? new TrustedContact { Number = _number, Name = await _contacts.ResolveNameAsync(_number) ?? _number };
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
        // The photo is fetched after the notification above, and assigned to the contact.
        Contact.PhotoBytes = await _contacts.GetPhotoBytesAsync(_number);
    }

    private void SetPolicy(ContactPolicy policy)
    {
        // Saving a rule also saves an unsaved contact, so IsNewContact becomes false after the
        // refresh.
        _policy.SetTrust(Contact.Number, Contact.Name, policy);
        RefreshContact();
    }

    [RelayCommand] private void SetAsk() => SetPolicy(ContactPolicy.AskEachTime);
    [RelayCommand] private void SetFamily() => SetPolicy(ContactPolicy.Family);
    [RelayCommand] private void SetDeny() => SetPolicy(ContactPolicy.Block);

    [RelayCommand]
    private async Task SetAllow()
    {
        // Cancel or dismissing the sheet matches neither option, and nothing changes.
        var pick = await Shell.Current.DisplayActionSheet($"Always allow {Contact.Name}", "Cancel", null, "Always", "Until a time…");
        if (pick == "Always") SetPolicy(ContactPolicy.AlwaysAllow);
        else if (pick == "Until a time…")
            await Shell.Current.GoToAsync("PickAllowUntilPage",
                new Dictionary<string, object> { ["number"] = Contact.Number, ["name"] = Contact.Name });
    }

    /// <summary>
    /// A new contact is saved with the Ask-each-time rule.
    /// </summary>
    [RelayCommand] private void SaveNewContact() => SetPolicy(ContactPolicy.AskEachTime);
    [RelayCommand] private Task CancelNewContact() => Shell.Current.GoToAsync("..");
    [RelayCommand] private Task GoBack() => Shell.Current.GoToAsync("..");

    [RelayCommand] private Task PingNow() => SendAsync(PingKind.Request, "Sending ping…");
    [RelayCommand] private Task SilentPingNow() => SendAsync(PingKind.Silent, "Sending silent ping…");

    [RelayCommand]
    private async Task SendSosNow()
    {
        if (await Shell.Current.DisplayAlert("Send SOS?", $"{Contact.Name}'s phone will sound an alarm until it is stopped.", "Send SOS", "Cancel"))
            await SendAsync(PingKind.Sos, "Sending SOS…");
    }

    private async Task SendAsync(PingKind kind, string message)
    {
        // Both busy fields are reset in finally, even when sending throws.
        IsBusy = true;
        BusyMessage = message;
        try
        {
            var evt = await _sender.SendAsync(Contact.Number, Contact.Name, kind);
            // A null result shows no alert. Only a Failed send does.
            if (evt?.Status == PingStatus.Failed)
                await Shell.Current.DisplayAlert("Not sent", "The SMS could not be sent.", "OK");
        }
        finally { IsBusy = false; BusyMessage = ""; }
    }

    private void SetAutoPing(int minutes)
    {
        // A saved contact is the store's own row, so it now holds the snapped interval.
        _policy.SetAutoPingInterval(Contact.Number, minutes);
        // An interval of 0 or less cancels the scheduled auto-ping.
        if (Contact.AutoPingIntervalMinutes > 0) _scheduler.Schedule(Contact.Number, Contact.AutoPingIntervalMinutes);
        else _scheduler.Cancel(Contact.Number);
        RefreshContact();
    }

    /// <summary>
    /// The intervals below are 10 minutes, 1 hour, 4 hours, 1 day, 7 days and 15 days.
    /// </summary>
    [RelayCommand] private void SetAutoPingOff() => SetAutoPing(0);
    [RelayCommand] private void SetAutoPing10() => SetAutoPing(10);
    [RelayCommand] private void SetAutoPing60() => SetAutoPing(60);
    [RelayCommand] private void SetAutoPing240() => SetAutoPing(240);
    [RelayCommand] private void SetAutoPing1440() => SetAutoPing(1440);
    [RelayCommand] private void SetAutoPing10080() => SetAutoPing(10080);
    [RelayCommand] private void SetAutoPing21600() => SetAutoPing(21600);

    [RelayCommand]
    private async Task Remove()
    {
        if (!await Shell.Current.DisplayAlert("Remove contact", $"Remove {Contact.Name} and its rule?", "Remove", "Cancel")) return;
        _policy.RemoveTrust(Contact.Number);
        // The scheduler is cancelled as well, so no auto-ping continues for the removed contact.
        _scheduler.Cancel(Contact.Number);
        await Shell.Current.GoToAsync("..");
    }
}
