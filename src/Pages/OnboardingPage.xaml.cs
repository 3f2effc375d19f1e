/*
 * Builds the page's XAML-declared controls, then binds them to the OnboardingViewModel passed in.
 */
using JallaTec.ViewModels;
using System.Diagnostics.CodeAnalysis;

namespace JallaTec.Pages;

public partial class OnboardingPage : ContentPage
{
    public OnboardingPage(OnboardingViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
