namespace NortaVan;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
