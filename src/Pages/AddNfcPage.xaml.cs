/*
 * Builds a MAUI content page whose controls come from its XAML markup via InitializeComponent.
 */
using Microsoft.Maui.Controls;

namespace NortaVan.Pages;

public partial class AddNfcPage : ContentPage
{
    public AddNfcPage()
    {
        InitializeComponent();
    }
}
