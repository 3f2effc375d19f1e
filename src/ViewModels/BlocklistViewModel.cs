/*
 * Shows the blocked contacts held by the policy store and removes them one at a time. Load raises
 * change events so the bound list and the empty state read the store again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JallaTec.Models;
using JallaTec.Services;

namespace JallaTec.ViewModels;

public partial class BlocklistViewModel : ObservableObject
{
    private readonly IPolicyStore _policy;

    public BlocklistViewModel(IPolicyStore policy) => _policy = policy;

    /// <summary>
    /// Each read makes a new copy of the store's list.
    /// </summary>
    public IReadOnlyList<BlockedContact> Blocked => _policy.BlockedContacts.ToList();
    public bool IsEmpty => _policy.BlockedContacts.Count == 0;

    public void Load()
    {
        OnPropertyChanged(nameof(Blocked));
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private void Unblock(BlockedContact contact)
    {
        _policy.Unblock(contact.Number);
        // Refreshes the bindings so the unblocked number disappears at once.
        Load();
    }

    [RelayCommand] private Task GoBack() => Shell.Current.GoToAsync("..");
}
