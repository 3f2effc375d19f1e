/*
 * Hosts the upgrade screen, bound to the injected UpgradeViewModel.
 */
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class UpgradePage : ContentPage
{
    public UpgradePage(UpgradeViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
