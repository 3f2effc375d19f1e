/*
 * Binds the contact picker view model and loads contacts on every appearance; a failed load is
 * swallowed and the list stays as it was.
 */
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class PickContactPage : ContentPage
{
    private readonly PickContactViewModel _vm;

    public PickContactPage(PickContactViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        _vm = vm;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await _vm.LoadAsync(); } catch { }
    }
}
