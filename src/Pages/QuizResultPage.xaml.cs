/*
 * Shows the outcome of a finished article quiz from two JSON strings passed as the Shell query
 * parameters "result" and "evaluation". Each time the page appears it unescapes and deserializes
 * both into fields. It then fills the score labels and a localized progress message, picks a
 * trophy emoji by score band and animates it, and builds one card per wrong answer. The buttons
 * and the hardware back button navigate to home or the articles list. Going home with points
 * earned also asks the points animation service to play after a short delay.
 */
using NortaVan.Helpers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using NortaVan.Models;
using NortaVan.Services;
using Microsoft.Extensions.DependencyInjection;

namespace NortaVan.Pages
{
    [QueryProperty(nameof(ResultJson), "result")]
    [QueryProperty(nameof(EvaluationJson), "evaluation")]
    public partial class QuizResultPage : ContentPage
    {
        /// <summary>
        /// Set by LoadResults and read by the display, animation and home-navigation code.
        /// </summary>
        private ArticleCompletionResult _result;
        private QuizEvaluation _evaluation;
        /// <summary>
        /// Can be null, because every step of the lookup in the constructor is null-conditional, so
        /// callers use ?. on it.
        /// </summary>
        private readonly PointsAnimationService _pointsAnimationService;

        /// <summary>
        /// Filled by Shell from the "result" query parameter as escaped JSON, and unescaped in
        /// LoadResults.
        /// </summary>
        public string ResultJson { get; set; }
        public string EvaluationJson { get; set; }

        public QuizResultPage()
        {
            InitializeComponent();
            // Resolved from the app's service container because the page is built through a
            // parameterless constructor.
            _pointsAnimationService = Application.Current?.Handler?.MauiContext?.Services?.GetService<PointsAnimationService>();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so coming back to the page deserializes again and rebuilds
            // the display.
            LoadResults();
        }

        private void LoadResults()
        {
            try
            {
                // Deserialize result data from query parameters
                _result = JsonSerializer.Deserialize<ArticleCompletionResult>(
                    Uri.UnescapeDataString(ResultJson));
                // A null query string makes Uri.UnescapeDataString throw, and a JSON "null" yields
                // a null object that fails later in DisplayResults; both end in the catch below.
                _evaluation = JsonSerializer.Deserialize<QuizEvaluation>(
                    Uri.UnescapeDataString(EvaluationJson));

                DisplayResults();
                // AnimateTrophy is async void, so it starts and LoadResults returns without
                // waiting for the animation.
                AnimateTrophy();
            }
            catch (Exception ex)
            {
                // The returned task is not awaited, so the alert shows while this method has
                // already returned.
                DisplayAlert(
                    NortaVan.Helpers.Tr.L("خطأ", "هەڵە", "Error"),
                    NortaVan.Helpers.Tr.L("فشل في تحميل النتائج", "بارکردنی ئەنجامەکان سەرکەوتوو نەبوو", "Failed to load results") + ": " + ex.Message,
                    NortaVan.Helpers.Tr.L("موافق", "باشە", "OK"));
            }
        }

        private void DisplayResults()
        {
            // Performance level and encouragement
            PerformanceLevelLabel.Text = _evaluation.PerformanceLevel;
            EncouragementLabel.Text = _evaluation.EncouragementMessage;

            // Statistics
            ScorePercentageLabel.Text = $"{Math.Round(_result.ScorePercentage)}%";
            CorrectAnswersLabel.Text = _result.CorrectAnswers.ToString();
            TotalQuestionsLabel.Text = _result.TotalQuestions.ToString();
            PointsEarnedLabel.Text = _result.PointsEarned.ToString();

            // Progress message
            if (_result.ScorePercentage >= 80)
            {
                ProgressMessageLabel.Text = NortaVan.Helpers.Tr.L(
                    $"حصلت على {_result.PointsEarned} نقطة كاملة!",
                    $"تۆ {_result.PointsEarned} خاڵی تەواوت وەرگرت!",
                    $"You earned {_result.PointsEarned} full points!");
            }
            else if (_result.ScorePercentage >= 60)
            {
                ProgressMessageLabel.Text = NortaVan.Helpers.Tr.L(
                    $"حصلت على {_result.PointsEarned} نقطة (نصف النقاط). حاول مرة أخرى للحصول على النقاط الكاملة!",
                    $"تۆ {_result.PointsEarned} خاڵت وەرگرت (نیوەی خاڵەکان). دووبارە هەوڵ بدەرەوە بۆ وەرگرتنی خاڵی تەواو!",
                    $"You earned {_result.PointsEarned} points (half points). Try again to get full points!");
            }
            else
            {
                ProgressMessageLabel.Text = NortaVan.Helpers.Tr.L(
                    "لم تحصل على نقاط. تحتاج 60% على الأقل. اقرأ المقالة مرة أخرى وأعد المحاولة!",
                    "هیچ خاڵێکت وەرنەگرت. پێویستە لانیکەم 60% وەرگریت. وتارەکە دووبارە بخوێنەوە و دووبارە هەوڵ بدەرەوە!",
                    "You didn't earn any points. You need at least 60%. Read the article again and try again!");
                ProgressMessageLabel.TextColor = Color.FromArgb("#F44336");
                RetryButton.IsVisible = true;
            }

            // Update current points
            CurrentPointsLabel.Text = NortaVan.Helpers.Tr.L(
                $"إجمالي نقاطك الآن: {_result.CurrentPoints} نقطة",
                $"کۆی خاڵەکانت ئێستا: {_result.CurrentPoints} خاڵ",
                $"Your total points now: {_result.CurrentPoints} points");

            // Set trophy icon based on performance
            SetTrophyIcon();

            // Show errors if any
            ShowErrorDetails();
        }

        private void SetTrophyIcon()
        {
            // The first matching arm wins, so 90 gives the gold trophy, 85 the silver medal, 72
            // bronze, 60 the medal, and 59 the books.
            var (emoji, color) = _result.ScorePercentage switch
            {
                >= 90 => ("🏆", "#FFD700"), // Gold trophy
                >= 80 => ("🥈", "#C0C0C0"), // Silver medal
                >= 70 => ("🥉", "#CD7F32"), // Bronze medal
                >= 60 => ("🎖️", "#4CAF50"), // Medal
                _ => ("📚", "#FF9800")      // Books
            };

            TrophyLabel.Text = emoji;
        }

        /// <summary>
        /// Scales up for half a second and back down, then adds a short left-right wobble only for
        /// scores of 90 or more.
        /// </summary>
        private async void AnimateTrophy()
        {
            try
            {
                // Animate trophy with scale
                await TrophyLabel.ScaleTo(1.2, 500);
                await TrophyLabel.ScaleTo(1.0, 500);

                // Add rotation for high scores
                if (_result.ScorePercentage >= 90)
                {
                    // The brief pause separates the wobble from the scale animation that just
                    // finished.
                    await Task.Delay(200);
                    await TrophyLabel.RotateTo(15, 200);
                    await TrophyLabel.RotateTo(-15, 400);
                    await TrophyLabel.RotateTo(0, 200);
                }
            }
            catch
            {
                // Ignore animation errors
            }
        }

        private void ShowErrorDetails()
        {
            // With no per-question results there is nothing to list, and the section's visibility
            // is left as it is.
            if (_evaluation?.Results == null)
            {
                return;
            }

            // Only incorrect answers become cards; a quiz with all answers correct hides the
            // section.
            var errors = _evaluation.Results.Where(r => !r.IsCorrect).ToList();

            if (errors.Count == 0)
            {
                ErrorDetailsSection.IsVisible = false;
                return;
            }

            ErrorDetailsSection.IsVisible = true;
            // Clearing first keeps a repeated OnAppearing from stacking duplicate cards.
            ErrorsList.Children.Clear();

            foreach (var error in errors)
            {
                // Each card stacks the question in bold, the user's answer in red and the correct
                // answer in green.
                var errorFrame = new Frame
                {
                    BackgroundColor = Color.FromArgb("#FFF3F3"),
                    CornerRadius = 10,
                    Padding = 12,
                    HasShadow = false,
                    BorderColor = Color.FromArgb("#FFCDD2")
                };

                var errorStack = new StackLayout { Spacing = 4 };

                errorStack.Children.Add(new Label
                {
                    Text = error.QuestionText,
                    FontSize = 14,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#333"),
                    LineBreakMode = LineBreakMode.WordWrap
                });

                errorStack.Children.Add(new Label
                {
                    Text = $"{NortaVan.Helpers.Tr.L("إجابتك", "وەڵامەکەت", "Your answer")}: {error.UserAnswer}",
                    FontSize = 12,
                    TextColor = Color.FromArgb("#F44336")
                });

                errorStack.Children.Add(new Label
                {
                    Text = $"{NortaVan.Helpers.Tr.L("الإجابة الصحيحة", "وەڵامی ڕاست", "Correct answer")}: {error.CorrectAnswer}",
                    FontSize = 12,
                    TextColor = Color.FromArgb("#4CAF50"),
                    FontAttributes = FontAttributes.Bold
                });

                errorFrame.Content = errorStack;
                ErrorsList.Children.Add(errorFrame);
            }
        }

        /// <summary>
        /// The absolute route resets the Shell stack to the articles page under home.
        /// </summary>
        private async void OnRetryClicked(object sender, EventArgs e)
        {
            // Navigate back to articles page
            await Shell.Current.GoToAsync("//home/articles");
        }

        private async void OnGoHomeClicked(object sender, EventArgs e)
        {
            try
            {
                // Read before navigating, with 0 when no result was loaded, so no animation is
                // triggered in that case.
                var pointsEarned = _result?.PointsEarned ?? 0;
                await Shell.Current.GoToAsync("//home");
                
                // Trigger points animation only if user earned points
                if (pointsEarned > 0)
                {
                    // The delay gives the home page time to appear before the points animation is
                    // triggered, tagged with the source "Quiz".
                    await Task.Delay(500);
                    _pointsAnimationService?.TriggerPointsAnimation(pointsEarned, "Quiz");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert(
                    NortaVan.Helpers.Tr.L("خطأ", "هەڵە", "Error"),
                    ex.Message, 
                    NortaVan.Helpers.Tr.L("موافق", "باشە", "OK"));
            }
        }

        private async void OnMoreArticlesClicked(object sender, EventArgs e)
        {
            try
            {
                // Navigate to articles page
                await Shell.Current.GoToAsync("articles");
            }
            catch (Exception ex)
            {
                await DisplayAlert(
                    NortaVan.Helpers.Tr.L("خطأ", "هەڵە", "Error"),
                    ex.Message, 
                    NortaVan.Helpers.Tr.L("موافق", "باشە", "OK"));
            }
        }

        /// <summary>
        /// Returning true marks the back press as handled, so the default pop back to the quiz does
        /// not happen. The move to home is queued on the main thread instead.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Navigate back to home instead of going back to quiz, on the UI thread as navigation needs
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Shell.Current.GoToAsync("//home");
            });
            return true;
        }
    }
}
