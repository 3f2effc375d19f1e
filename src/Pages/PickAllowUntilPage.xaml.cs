/*
 * Builds the page's XAML-declared controls, then binds them to the PickAllowUntilViewModel passed
 * into the constructor.
 */
using JallaTec.ViewModels;
using System.Diagnostics.CodeAnalysis;

namespace JallaTec.Pages;

public partial class PickAllowUntilPage : ContentPage
{
    public PickAllowUntilPage(PickAllowUntilViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
