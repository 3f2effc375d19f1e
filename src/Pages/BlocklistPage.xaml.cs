/*
 * Binds the block list view model and reloads it each time the page appears, so changes made
 * elsewhere show on return.
 */
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class BlocklistPage : ContentPage
{
    private readonly BlocklistViewModel _vm;

    public BlocklistPage(BlocklistViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.Load();
    }
}
