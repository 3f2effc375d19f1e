/*
 * Sends one ping to each ticked trusted contact. The rows are built once, from the trusted
 * contacts present when the view model is created. Send goes through the ticked rows in order and
 * reports how many pings were sent.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Models;
using JallaTec.Services;

namespace JallaTec.ViewModels;

public partial class GroupPingRow : ObservableObject
{
    public GroupPingRow(TrustedContact contact) => Contact = contact;

    public TrustedContact Contact { get; }

    [ObservableProperty]
    private bool _isChecked;
}

/// <summary>One request to each ticked trusted contact.</summary>
public partial class GroupPingViewModel : ObservableObject
{
    private readonly PingSender _sender;

    public GroupPingViewModel(IPolicyStore policy, PingSender sender)
    {
        _sender = sender;
        // Contacts added to the store later do not appear until a new view model is made.
        Rows = policy.TrustedContacts.Select(c => new GroupPingRow(c)).ToList();
    }

    public IReadOnlyList<GroupPingRow> Rows { get; }

    [ObservableProperty]
    private string _statusMessage = "";

    [RelayCommand]
    private async Task Send()
    {
        var ticked = Rows.Where(r => r.IsChecked).ToList();
        if (ticked.Count == 0)
        {
            StatusMessage = "Tick at least one contact.";
            return;
        }
        int sent = 0;
        foreach (var row in ticked)
        {
            // The free limit applies to each ping; once it stops one, the rest wait too.
            if (await _sender.SendAsync(row.Contact.Number, row.Contact.Name) is not { } evt) break;
            // A Failed ping is not counted, but the loop goes on with the next contact.
            if (evt.Status != PingStatus.Failed) sent++;
        }
        // With 3 ticked, if the second send returns null, the loop stops and the message reads
        // "Sent 1 of 3 pings."
        StatusMessage = $"Sent {sent} of {ticked.Count} pings.";
    }

    [RelayCommand] private Task GoBack() => Shell.Current.GoToAsync("..");
}
