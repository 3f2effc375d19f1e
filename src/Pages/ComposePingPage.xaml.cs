/*
 * Hosts the compose view, with its bindings backed by the injected view model.
 */
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class ComposePingPage : ContentPage
{
    public ComposePingPage(ComposePingViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
