/*
 * Builds the language picker page and binds it to the given view model.
 */
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class LanguagePickerPage : ContentPage
{
    public LanguagePickerPage(LanguagePickerViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
