/*
 * Shows a list of games that a GamesService loads, and opens a player page for the game the user
 * picks. Loading runs once at construction and again through RefreshCommand. Both paths use one
 * routine that toggles the refresh flag and the loading indicator around the fetch. The page is
 * its own binding context.
 */
using NortaVan.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using NortaVan.Pages;

namespace NortaVan.Pages
{
    public partial class GamesPage : ContentPage, INotifyPropertyChanged
    {
        private readonly GamesService _gamesService;
        private ObservableCollection<GameItem> _games;
        private bool _isRefreshing;

        public ObservableCollection<GameItem> Games
        {
            get => _games;
            set
            {
                _games = value;
                OnPropertyChanged();
            }
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged();
            }
        }

        public ICommand RefreshCommand { get; }

        public GamesPage()
        {
            InitializeComponent();
            _gamesService = new GamesService();
            _games = new ObservableCollection<GameItem>();
            
            // Pull-to-refresh and the initial load share LoadGamesAsync, so both update the same
            // collection and indicators.
            RefreshCommand = new Command(async () => await LoadGamesAsync());
            BindingContext = this;
            
            // The first load starts here without being awaited, so the constructor returns before
            // the games arrive.
            LoadGamesAsync();
        }

        /// <summary>
        /// Hides the inherited event, so the setters above notify through this event.
        /// </summary>
        public new event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private async Task LoadGamesAsync()
        {
            try
            {
                IsRefreshing = true;
                loadingIndicator.IsVisible = true;
                loadingIndicator.IsRunning = true;

                var games = await _gamesService.GetAllGamesAsync();
                
                // The existing collection is refilled rather than replaced, so views bound to
                // Games see each change without Games itself changing.
                Games.Clear();
                foreach (var game in games)
                {
                    Games.Add(game);
                }
            }
            catch (Exception ex)
            {
                // If the fetch throws, Games is never cleared and the previous list stays visible.
                await DisplayAlert("خطأ", $"حدث خطأ في تحميل الألعاب: {ex.Message}", "موافق");
            }
            finally
            {
                // This runs on success and on failure, so the indicators always stop.
                IsRefreshing = false;
                loadingIndicator.IsVisible = false;
                loadingIndicator.IsRunning = false;
            }
        }

        private async void OnGameSelected(object sender, SelectionChangedEventArgs e)
        {
            // An empty selection or a non-GameItem gives null and is ignored.
            var selectedGame = e.CurrentSelection.FirstOrDefault() as GameItem;
            if (selectedGame != null)
            {
                // Clear selection
                ((CollectionView)sender).SelectedItem = null;
                
                // Navigate to game player
                await Navigation.PushAsync(new GamePlayerPage(selectedGame));
            }
        }
    }
}
