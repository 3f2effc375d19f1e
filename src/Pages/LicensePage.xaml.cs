/*
 * Binds a license page to its injected view model and refreshes the model's status each time the
 * page appears.
 */
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class LicensePage : ContentPage
{
    private readonly LicenseViewModel _vm;

    public LicensePage(LicenseViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Any exception thrown by the refresh is discarded here.
        try { _vm.RefreshStatus(); } catch { }
    }
}
