/*
 * Hosts the ping detail view, bound to the injected view model.
 */
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class PingDetailPage : ContentPage
{
    public PingDetailPage(PingDetailViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
