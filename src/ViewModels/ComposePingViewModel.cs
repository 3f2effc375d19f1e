/*
 * Sends a ping to one number, either at once or after a delay, through PingSender. The number and
 * name come from typing or from a contact handed back by PickContactPage. Send checks the input,
 * then leaves the page only when the sender returns an event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Services;

namespace JallaTec.ViewModels;

/// <summary>A ping to a typed or picked number, now or in a number of minutes.</summary>
public partial class ComposePingViewModel : ObservableObject, IQueryAttributable
{
    private readonly PingSender _sender;

    public ComposePingViewModel(PingSender sender) => _sender = sender;

    [ObservableProperty]
    private string _number = "";

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private bool _sendLater;

    [ObservableProperty]
    private int _delayMinutes = 15;

    [ObservableProperty]
    private string _statusMessage = "";

    // A number that no longer matches the picked contact drops its name.
    partial void OnNumberChanged(string? oldValue, string newValue)
    {
        // The normalised forms are compared, so only a change to the number itself clears the
        // name.
        if (PolicyStore.NormaliseNumber(oldValue ?? "") != PolicyStore.NormaliseNumber(newValue)) Name = "";
    }

    /// <summary>PickContactPage hands back the chosen contact as "contact".</summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Any other query key, or a value of another type, leaves the fields unchanged.
        if (query.TryGetValue("contact", out var value) && value is PhoneContact contact)
        {
            Number = contact.PrimaryNumber;
            Name = contact.DisplayName;
        }
    }

    [RelayCommand] private Task PickContact() => Shell.Current.GoToAsync("PickContactPage");

    [RelayCommand]
    private async Task Send()
    {
        // Requires at least one digit, so text like "abc" is refused before anything is sent.
        if (!Number.Any(char.IsDigit))
        {
            StatusMessage = "Enter a phone number.";
            return;
        }
        // The delay is checked only for a later send. It must be at least 1 minute.
        if (SendLater && DelayMinutes <= 0)
        {
            StatusMessage = "Choose how many minutes from now.";
            return;
        }
        StatusMessage = "";
        var evt = SendLater
            ? await _sender.ScheduleAsync(Number.Trim(), Name, DelayMinutes)
            : await _sender.SendAsync(Number.Trim(), Name);
        // A null result keeps the page open. A Failed event still goes back.
        if (evt is not null) await Shell.Current.GoToAsync("..");
    }

    [RelayCommand] private Task GoBack() => Shell.Current.GoToAsync("..");
}
