/*
 * Sets the Always allow rule for one contact until a chosen local date and time. The number and
 * name come from the query, and Save checks both before storing the end time in UTC and going
 * back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Models;
using JallaTec.Services;

namespace JallaTec.ViewModels;

/// <summary>Always allow a contact until a chosen local date and time.</summary>
public partial class PickAllowUntilViewModel : ObservableObject, IQueryAttributable
{
    private readonly IPolicyStore _policy;

    public PickAllowUntilViewModel(IPolicyStore policy)
    {
        _policy = policy;
        // The default is one hour from now, without seconds. At 14:37:20 the picker shows today at
        // 15:37; at 23:30 it shows tomorrow at 00:30.
        var start = DateTime.Now.AddHours(1);
        _selectedDate = start.Date;
        _selectedTime = new TimeSpan(start.Hour, start.Minute, 0);
    }

    [ObservableProperty]
    private string _contactName = "";

    [ObservableProperty]
    private string _number = "";

    [ObservableProperty]
    private DateTime _selectedDate;

    [ObservableProperty]
    private TimeSpan _selectedTime;

    [ObservableProperty]
    private string _statusMessage = "";

    /// <summary>
    /// The date picker is limited to the period from today to one year ahead.
    /// </summary>
    public DateTime MinDate => DateTime.Today;
    public DateTime MaxDate => DateTime.Today.AddYears(1);

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("number", out var number)) Number = number?.ToString() ?? "";
        if (query.TryGetValue("name", out var name)) ContactName = name?.ToString() ?? "";
    }

    [RelayCommand]
    private async Task Save()
    {
        // The picked date and time are put together as a local time.
        var until = SelectedDate.Date + SelectedTime;
        if (string.IsNullOrWhiteSpace(Number)) StatusMessage = "Enter a phone number.";
        else if (until <= DateTime.Now) StatusMessage = "Choose a time in the future.";
        else
        {
            StatusMessage = "";
            // The end time is stored in UTC.
            _policy.SetTrustWithDuration(Number, ContactName, ContactPolicy.AlwaysAllow, until.ToUniversalTime());
            await Shell.Current.GoToAsync("..");
        }
    }

    [RelayCommand] private Task Cancel() => Shell.Current.GoToAsync("..");
}
