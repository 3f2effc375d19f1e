/*
 * Hosts the group ping view, bound to the injected view model.
 */
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class GroupPingPage : ContentPage
{
    public GroupPingPage(GroupPingViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
