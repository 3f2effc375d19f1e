/*
 * Loads the phone's contacts once and shows the ones that match the search text. Every change to
 * the search text filters the full list into Contacts again. Choose goes back and passes the
 * contact as "contact", which ComposePingViewModel reads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Services;

namespace JallaTec.ViewModels;

/// <summary>The phone's contacts, filtered by a search text; a tap goes back with the contact.</summary>
public partial class PickContactViewModel : ObservableObject
{
    private readonly IContactsService _contacts;
    /// <summary>
    /// The full list. Contacts holds only the matching part of it.
    /// </summary>
    private IReadOnlyList<PhoneContact> _all = Array.Empty<PhoneContact>();

    public PickContactViewModel(IContactsService contacts) => _contacts = contacts;

    public ObservableCollection<PhoneContact> Contacts { get; } = new();

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string _message = "";

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    public async Task LoadAsync()
    {
        // The warning is shown when permission is missing, but the contacts are still loaded.
        Message = _contacts.HasContactsPermission ? "" : "Allow access to your contacts to pick one.";
        _all = await _contacts.LoadAllAsync();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // An empty or blank search shows every contact.
        var text = SearchText.Trim();
        Contacts.Clear();
        // Names match without regard to case, and numbers match as plain substrings of the stored
        // number, so "555" finds any number that contains it.
        foreach (var c in _all.Where(c => text.Length == 0
                     || c.DisplayName.Contains(text, StringComparison.OrdinalIgnoreCase)
                     || c.PrimaryNumber.Contains(text)))
            Contacts.Add(c);
    }

    [RelayCommand]
    private Task Choose(PhoneContact contact)
        => Shell.Current.GoToAsync("..", new Dictionary<string, object> { ["contact"] = contact });

    [RelayCommand] private Task GoBack() => Shell.Current.GoToAsync("..");
}
