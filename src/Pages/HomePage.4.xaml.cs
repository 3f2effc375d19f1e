using JallaTec.Models;
using JallaTec.Services;
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class HomePage : ContentPage
{
}
