namespace NortaVan.Pages;

public partial class PartnersIntroPage : ContentPage
{
	private bool _hasNavigated = false;

	public PartnersIntroPage()
	{
		InitializeComponent();
		
		// Auto-navigate after 10 seconds
		NavigateAfterDelay();
	}

	private async Task NavigateAfterDelay()
	{
		await Task.Delay(10000); // 10 seconds
		
		// MainPage replacement and Shell navigation must run on the UI thread; the delay may
		// resume elsewhere.
		await MainThread.InvokeOnMainThreadAsync(async () =>
		{
			try
			{
				// Check if user is already logged in
				int userId = Microsoft.Maui.Storage.Preferences.Get("user_id", 0);
				
				// user_id of 0 or below, including an absent key defaulting to 0, counts as signed
				// out and routes to login.
				if (userId > 0)
				{
					// User is logged in, go to home
					Application.Current!.MainPage = new AppShell();
					// Shell.Current only exists after the new AppShell is set as MainPage.
					await Shell.Current.GoToAsync("//home");
				}
				else
				{
					// User not logged in, go to login
					Application.Current!.MainPage = new AppShell();
					await Shell.Current.GoToAsync("//login");
				}
			}
			catch (Exception)
			{
				// Silently handle navigation errors
			}
		});
	}
}
