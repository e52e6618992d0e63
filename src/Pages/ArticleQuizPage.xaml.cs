/*
 * Runs one pass through an article's quiz, taking the article and its questions as escaped JSON
 * from Shell navigation parameters and parsing them each time the page appears. Each question
 * shows either a true/false pair or option buttons built at run time. Tapping an answer locks the
 * options, scores it into the shared QuizProgress, colours the buttons and shows feedback; Next
 * records the answer and advances the index. After the last question, CompleteQuiz checks the
 * score against 70 percent: below it, a zero-point result is built on the device, and above it the
 * answers are submitted through ArticleService. Both paths then open the quizresult route with
 * result and evaluation JSON.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using NortaVan.Models;
using NortaVan.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Threading.Tasks;
using NortaVan.Helpers;

namespace NortaVan.Pages
{
    [QueryProperty(nameof(ArticleInfoJson), "articleInfo")]
    [QueryProperty(nameof(QuestionsJson), "questions")]
    public partial class ArticleQuizPage : ContentPage
    {
        /// <summary>
        /// Created in the constructor and disposed in OnDisappearing, so this page owns the service
        /// for its lifetime.
        /// </summary>
        private readonly ArticleService _articleService;
        /// <summary>
        /// Parsed question list; its Count is the bound for CurrentQuestionIndex and decides when
        /// CompleteQuiz runs.
        /// </summary>
        private List<Question> _questions;
        /// <summary>
        /// Shared running state: the current index, the count of correct answers and the recorded
        /// answers that CompleteQuiz submits.
        /// </summary>
        private QuizProgress _quizProgress;
        private Article _articleInfo;
        private Question _currentQuestion;
        /// <summary>
        /// Null until the user taps an answer for the current question; the Next button, the Next
        /// guard and the score denominator all depend on whether it is set.
        /// </summary>
        private string _selectedAnswer;
        private DateTime _questionStartTime;

        /// <summary>
        /// Filled from the articleInfo navigation parameter named in the QueryProperty attribute;
        /// InitializeQuiz unescapes it before deserializing.
        /// </summary>
        public string ArticleInfoJson { get; set; }
        /// <summary>
        /// Filled from the questions navigation parameter; it holds a JSON array of Question
        /// objects that InitializeQuiz unescapes and deserializes.
        /// </summary>
        public string QuestionsJson { get; set; }

        public ArticleQuizPage()
        {
            InitializeComponent();
            _articleService = new ArticleService();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so coming back to this page rebuilds the progress and
            // starts again from the first question.
            InitializeQuiz();
        }

        private void InitializeQuiz()
        {
            try
            {
                // Parse article info
                _articleInfo = JsonSerializer.Deserialize<Article>(
                    Uri.UnescapeDataString(ArticleInfoJson)
                );

                // Parse questions
                _questions = JsonSerializer.Deserialize<List<Question>>(
                    Uri.UnescapeDataString(QuestionsJson)
                );

                // A null or empty list ends setup here with an alert and a navigation back, so
                // TotalQuestions is never zero in the later division in UpdateProgressUI.
                if (_questions == null || _questions.Count == 0)
                {
                    DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), Tr.L("لا توجد أسئلة متاحة", "هیچ پرسیارێک بەردەست نییە", "No questions available"), Tr.L("موافق", "باشە", "OK"));
                    Shell.Current.GoToAsync("..");
                    return;
                }

                // A fresh progress object on each setup drops any correct count and answers from
                // an earlier appearance.
                _quizProgress = new QuizProgress
                {
                    CurrentQuestionIndex = 0,
                    TotalQuestions = _questions.Count,
                    CorrectAnswers = 0,
                    StartTime = DateTime.Now
                };

                // Update article info
                ArticleTitleLabel.Text = _articleInfo.LocalizedTitle;
                PointsLabel.Text = $"{_articleInfo.Points} {Tr.L("نقطة", "خاڵ", "points")}";

                ShowCurrentQuestion();
            }
            catch (Exception ex)
            {
                // Any failure while unescaping or deserializing, such as a missing parameter,
                // lands here; the user sees the message and the page navigates back.
                DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), Tr.L("فشل في تحميل الأسئلة", "بارکردنی پرسیارەکان سەرکەوتوو نەبوو", "Failed to load questions") + ": " + ex.Message, Tr.L("موافق", "باشە", "OK"));
                Shell.Current.GoToAsync("..");
            }
        }

        private void ShowCurrentQuestion()
        {
            // Acts as a guard in case the index has already passed the last question; in that case
            // the quiz is completed instead of indexing out of range.
            if (_quizProgress.CurrentQuestionIndex >= _questions.Count)
            {
                CompleteQuiz();
                return;
            }

            _currentQuestion = _questions[_quizProgress.CurrentQuestionIndex];
            // Clearing the selection keeps Next disabled and leaves the new question out of the
            // score denominator until it is answered.
            _selectedAnswer = null;
            _questionStartTime = DateTime.Now;

            // Hide feedback section
            if (FeedbackSection != null)
                FeedbackSection.IsVisible = false;

            // Update UI
            UpdateProgressUI();

            // Show question
            QuestionTextLabel.Text = _currentQuestion.LocalizedQuestionText;

            // Show appropriate answer section (only True/False or Multiple Choice)
            if (_currentQuestion.IsTrueFalse)
            {
                // When a question sets neither flag, neither section's visibility changes, so the
                // previous question's section stays on screen.
                ShowTrueFalseQuestion();
            }
            else if (_currentQuestion.IsMultipleChoice)
            {
                ShowMultipleChoiceQuestion();
            }

            UpdateButtonStates();
        }

        private void ShowTrueFalseQuestion()
        {
            TrueFalseSection.IsVisible = true;
            MultipleChoiceSection.IsVisible = false;
            
            ResetTrueFalseButtons();
        }

        private void ShowMultipleChoiceQuestion()
        {
            TrueFalseSection.IsVisible = false;
            MultipleChoiceSection.IsVisible = true;

            CreateMultipleChoiceOptions();
        }

        private void CreateMultipleChoiceOptions()
        {
            // Removes the previous question's buttons, along with their Clicked handlers, before
            // new ones are built.
            MultipleChoiceSection.Children.Clear();

            // Use localized options based on user's language preference
            var options = _currentQuestion.LocalizedOptions;
            // With no options the section stays empty, nothing can be selected, and Next stays
            // disabled.
            if (options == null || options.Count == 0)
                return;

            foreach (var option in options)
            {
                // CommandParameter carries the exact option text, which the click handler reads
                // back and compares with the localized correct answer.
                var optionButton = new Button
                {
                    Text = option,
                    BackgroundColor = Colors.White,
                    TextColor = Color.FromArgb("#2E7D32"),
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    CornerRadius = 15,
                    HeightRequest = 60,
                    BorderColor = Color.FromArgb("#4CAF50"),
                    BorderWidth = 2,
                    HorizontalOptions = LayoutOptions.Fill,
                    CommandParameter = option
                };

                optionButton.Clicked += OnMultipleChoiceOptionClicked;
                MultipleChoiceSection.Children.Add(optionButton);
            }
        }

        private void OnTrueFalseOptionClicked(object sender, EventArgs e)
        {
            if (sender is Button button)
            {
                // The stored answer is one of two fixed strings picked by which button was tapped,
                // and it is compared below with the non-localized CorrectAnswer.
                _selectedAnswer = button == TrueButton ? "صحيح" : "خطأ";

                // Disable both buttons
                TrueButton.IsEnabled = false;
                // Locking both buttons stops a second tap from scoring the same question again.
                FalseButton.IsEnabled = false;

                // Calculate correctness
                bool isCorrect = _currentQuestion.CorrectAnswer.Equals(_selectedAnswer, StringComparison.OrdinalIgnoreCase);

                if (isCorrect)
                {
                    // Counted at tap time, so CorrectAnswers already includes this question before
                    // Next is pressed.
                    _quizProgress.CorrectAnswers++;
                    button.BackgroundColor = Color.FromArgb("#C8E6C9");
                    button.BorderColor = Color.FromArgb("#4CAF50");
                }
                else
                {
                    button.BackgroundColor = Color.FromArgb("#FFCDD2");
                    button.BorderColor = Color.FromArgb("#F44336");

                    // Highlight correct answer
                    var correctButton = _currentQuestion.CorrectAnswer.Equals("صحيح", StringComparison.OrdinalIgnoreCase)
                        ? TrueButton : FalseButton;
                    // Picks the correct button by matching CorrectAnswer against the same fixed
                    // string that a TrueButton tap assigns; any other value marks FalseButton.
                    correctButton.BackgroundColor = Color.FromArgb("#C8E6C9");
                    correctButton.BorderColor = Color.FromArgb("#4CAF50");
                }

                // Show feedback
                ShowFeedback(isCorrect);
                // Now that _selectedAnswer is set, the score denominator includes this question,
                // and UpdateButtonStates enables Next.
                UpdateScoreDisplay();
                UpdateButtonStates();
            }
        }

        private void OnMultipleChoiceOptionClicked(object sender, EventArgs e)
        {
            if (sender is Button button)
            {
                // Get the option text from CommandParameter
                var optionText = button.CommandParameter as string;
                // A button without string text is ignored, so the question stays unanswered.
                if (optionText == null) return;

                _selectedAnswer = optionText;

                // Disable all options
                foreach (Button btn in MultipleChoiceSection.Children.OfType<Button>())
                {
                    // Every option is locked so only the first tap counts toward CorrectAnswers.
                    btn.IsEnabled = false;
                }

                // Compare using localized correct answer
                bool isCorrect = _currentQuestion.LocalizedCorrectAnswer.Equals(_selectedAnswer, StringComparison.OrdinalIgnoreCase);

                // The comparison uses LocalizedCorrectAnswer, the same localized source as the
                // option texts, and ignores case.
                if (isCorrect)
                {
                    _quizProgress.CorrectAnswers++;
                    button.BackgroundColor = Color.FromArgb("#C8E6C9");
                    button.BorderColor = Color.FromArgb("#4CAF50");
                }
                else
                {
                    button.BackgroundColor = Color.FromArgb("#FFCDD2");
                    button.BorderColor = Color.FromArgb("#F44336");

                    // Highlight correct answer
                    foreach (Button btn in MultipleChoiceSection.Children.OfType<Button>())
                    {
                        var btnOption = btn.CommandParameter as string;
                        // Every button whose text matches the localized correct answer is
                        // highlighted, so duplicate option texts would all turn green.
                        if (btnOption != null && btnOption.Equals(_currentQuestion.LocalizedCorrectAnswer, StringComparison.OrdinalIgnoreCase))
                        {
                            btn.BackgroundColor = Color.FromArgb("#C8E6C9");
                            btn.BorderColor = Color.FromArgb("#4CAF50");
                        }
                    }
                }

                // Show feedback
                ShowFeedback(isCorrect);
                UpdateScoreDisplay();
                UpdateButtonStates();
            }
        }

        private void ShowFeedback(bool isCorrect)
        {
            // Feedback is skipped when the FeedbackSection element is not present.
            if (FeedbackSection == null) return;
            
            FeedbackSection.IsVisible = true;

            if (isCorrect)
            {
                FeedbackIcon.Text = Tr.L("صحيح!", "ڕاستە!", "Correct!");
                FeedbackIcon.TextColor = Color.FromArgb("#4CAF50");
                FeedbackLabel.Text = Tr.L("أحسنت!", "گەشبوویت!", "Well done!");
                FeedbackLabel.TextColor = Color.FromArgb("#4CAF50");
                // A correct answer hides the explanation left visible by an earlier wrong answer.
                ExplanationLabel.IsVisible = false;
            }
            else
            {
                FeedbackIcon.Text = Tr.L("خطأ", "هەڵە", "Incorrect");
                FeedbackIcon.TextColor = Color.FromArgb("#F44336");
                // Shows the localized correct answer text, which matches the option labels in
                // multiple-choice questions.
                FeedbackLabel.Text = Tr.L("الإجابة الصحيحة", "وەڵامی ڕاست", "Correct answer") + ": " + _currentQuestion.LocalizedCorrectAnswer;
                FeedbackLabel.TextColor = Color.FromArgb("#F44336");

                // Show explanation
                if (!string.IsNullOrEmpty(_currentQuestion.Explanation))
                {
                    ExplanationLabel.Text = _currentQuestion.Explanation;
                    ExplanationLabel.IsVisible = true;
                }
                else
                {
                    ExplanationLabel.IsVisible = false;
                }
            }
        }

        private void UpdateProgressUI()
        {
            // Shows a 1-based position; for example, index 2 of 5 questions reads as question 3 of
            // 5.
            QuestionProgressLabel.Text = Tr.L($"السؤال {_quizProgress.CurrentQuestionIndex + 1} من {_quizProgress.TotalQuestions}", $"پرسیار {_quizProgress.CurrentQuestionIndex + 1} لە {_quizProgress.TotalQuestions}", $"Question {_quizProgress.CurrentQuestionIndex + 1} of {_quizProgress.TotalQuestions}");
            // The bar is filled for the question being shown; index 2 of 5 gives (2 + 1) / 5 =
            // 0.6.
            QuizProgressBar.Progress = (double)(_quizProgress.CurrentQuestionIndex + 1) / _quizProgress.TotalQuestions;
            UpdateScoreDisplay();
        }

        private void UpdateScoreDisplay()
        {
            // The denominator counts finished questions plus the current one once it is answered;
            // at index 2 with 1 correct, it shows 1/2 before the tap and 1/3 or 2/3 after it.
            ScoreLabel.Text = $"{_quizProgress.CorrectAnswers}/{_quizProgress.CurrentQuestionIndex + (_selectedAnswer != null ? 1 : 0)}";
        }

        private void UpdateButtonStates()
        {
            // Next becomes usable only after an answer is chosen, which matches the guard in
            // OnNextClicked.
            NextButton.IsEnabled = !string.IsNullOrEmpty(_selectedAnswer);

            // On the final question the button is relabelled and recoloured, because pressing it
            // will complete the quiz.
            if (_quizProgress.CurrentQuestionIndex == _questions.Count - 1)
            {
                NextButton.Text = Tr.L("إنهاء المقالة", "تەواوکردنی وتار", "Finish Article");
                NextButton.BackgroundColor = Color.FromArgb("#FF6D00");
            }
            else
            {
                NextButton.Text = Tr.L("التالي", "دواتر", "Next");
                NextButton.BackgroundColor = Color.FromArgb("#4CAF50");
            }
        }

        /// <summary>
        /// Restores the normal look and enables the buttons after the previous true/false
        /// question's colouring and locking.
        /// </summary>
        private void ResetTrueFalseButtons()
        {
            TrueButton.IsEnabled = true;
            FalseButton.IsEnabled = true;
            TrueButton.BackgroundColor = Colors.White;
            TrueButton.BorderColor = Color.FromArgb("#4CAF50");
            TrueButton.BorderWidth = 2;
            FalseButton.BackgroundColor = Colors.White;
            FalseButton.BorderColor = Color.FromArgb("#F44336");
            FalseButton.BorderWidth = 2;
        }

        private async void OnNextClicked(object sender, EventArgs e)
        {
            // Ignores Next taps before an answer is chosen.
            if (string.IsNullOrEmpty(_selectedAnswer)) return;

            // Answers are appended in question order and later used both for the submission and
            // for EvaluateQuizPerformance.
            _quizProgress.UserAnswers.Add(new AnswerRequest
            {
                QuestionId = _currentQuestion.Id,
                SelectedAnswer = _selectedAnswer
            });

            // The index is advanced before the check, so the last question moves it to Count and
            // sends control to CompleteQuiz.
            _quizProgress.CurrentQuestionIndex++;

            if (_quizProgress.CurrentQuestionIndex >= _questions.Count)
            {
                await CompleteQuiz();
            }
            else
            {
                ShowCurrentQuestion();
            }
        }

        private async Task CompleteQuiz()
        {
            try
            {
                ShowLoading(Tr.L("جاري حفظ إجاباتك...", "وەڵامەکانت پاشەکەوت دەکرێن...", "Saving your answers..."));

                // A stored id of 0, including the default when none is saved, is treated as
                // missing; the thrown exception goes to the catch below and shows an alert.
                var userId = Preferences.Get("user_id", 0);
                if (userId == 0)
                {
                    throw new Exception(Tr.L("فشل في العثور على معرف المستخدم. يرجى تسجيل الدخول مرة أخرى.", "نەتوانرا ناسنامەی بەکارهێنەر بدۆزرێتەوە. تکایە دووبارە بچۆرە ژوورەوە.", "Failed to find user ID. Please log in again."));
                }

                // Check if quiz was passed (70% minimum)
                var scorePercentage = _quizProgress.TotalQuestions > 0
                    ? ((double)_quizProgress.CorrectAnswers / _quizProgress.TotalQuestions * 100.0)
                    : 0;

                // Exactly 70 passes; for example, 7 of 10 gives 70.0 and is submitted, while 6 of
                // 9 gives about 66.7 and is not.
                if (scorePercentage < 70)
                {
                    // Failed quiz - show result page directly
                    HideLoading();
                    // A failed attempt is never sent to CompleteArticle, but it is still evaluated
                    // so the result page can show a breakdown.
                    var performance = _articleService.EvaluateQuizPerformance(_quizProgress.UserAnswers, _questions);
                    var performanceJson = JsonSerializer.Serialize(performance);
                    var resultFail = new ArticleCompletionResult
                    {
                        PointsEarned = 0,
                        CurrentPoints = Preferences.Get("user_points", 0),
                        ScorePercentage = scorePercentage,
                        CorrectAnswers = _quizProgress.CorrectAnswers,
                        TotalQuestions = _quizProgress.TotalQuestions,
                        Message = Tr.L("لم تحقق الحد الأدنى للنجاح (70%). حاول مرة أخرى!", "نەتگەیشتیتە کەمترین ئاستی سەرکەوتن (70%). دووبارە هەوڵ بدەرەوە!", "You didn't reach the minimum passing score (70%). Try again!")
                    };
                    var failJson = JsonSerializer.Serialize(resultFail);
                    // Both JSON payloads are escaped so they survive as query values in the route.
                    await Shell.Current.GoToAsync($"quizresult?result={Uri.EscapeDataString(failJson)}&evaluation={Uri.EscapeDataString(performanceJson)}");
                    return;
                }

                // Passed quiz - complete the article
                var completionResult = await _articleService.CompleteArticle(
                    _articleInfo.Id,
                    userId,
                    _quizProgress.UserAnswers
                );

                // The overlay stays up until CompleteArticle returns; if that call throws, the
                // catch hides it instead.
                HideLoading();

                // Update user points
                Preferences.Set("user_points", completionResult.CurrentPoints);

                // Send activity completion message for real-time UI updates
                MessagingCenter.Send(this, "ActivityCompleted");

                // Pass results to quiz result page using URL parameters
                var resultJson = JsonSerializer.Serialize(completionResult);

                // Create quiz evaluation
                var evaluation = _articleService.EvaluateQuizPerformance(_quizProgress.UserAnswers, _questions);
                // Evaluation is built on the device from the recorded answers and the question
                // list, separately from the server's completion result.
                var evaluationJson = JsonSerializer.Serialize(evaluation);

                // Navigates with the same query shape as the failed path, so the result page reads
                // result and evaluation either way.
                await Shell.Current.GoToAsync($"quizresult?result={Uri.EscapeDataString(resultJson)}&evaluation={Uri.EscapeDataString(evaluationJson)}");
            }
            catch (Exception ex)
            {
                // Hides the overlay before the alert, so a failure does not leave the screen
                // blocked; the page stays open and can be retried with Next.
                HideLoading();
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), Tr.L("فشل في حفظ النتائج", "پاشەکەوتکردنی ئەنجامەکان سەرکەوتوو نەبوو", "Failed to save results") + ": " + ex.Message, Tr.L("موافق", "باشە", "OK"));
            }
        }

        private async void OnCloseClicked(object sender, EventArgs e)
        {
            var result = await DisplayAlert(
                Tr.L("إنهاء الأسئلة", "کۆتایی پرسیارەکان", "End Quiz"),
                Tr.L("هل أنت متأكد من إنهاء الأسئلة؟ ستفقد تقدمك الحالي.", "دڵنیایت لە کۆتایی هێنان بە پرسیارەکان؟ پێشکەوتنی ئێستات لەدەست دەدەیت.", "Are you sure you want to end the quiz? You'll lose your current progress."),
                Tr.L("نعم، إنهاء", "بەڵێ، کۆتایی", "Yes, end it"),
                Tr.L("لا، استمرار", "نا، بەردەوامبە", "No, continue")
            );

            // Leaving discards QuizProgress without submitting anything; declining keeps the quiz
            // as it is.
            if (result)
            {
                await Shell.Current.GoToAsync("..");
            }
        }

        private void ShowLoading(string message)
        {
            // The overlay is shown before the async work in CompleteQuiz and is hidden on every
            // path out of it.
            LoadingOverlay.IsVisible = true;
            LoadingLabel.Text = message;
        }

        private void HideLoading()
        {
            LoadingOverlay.IsVisible = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Disposes the service when the page leaves view, which also happens when navigating
            // to quizresult.
            _articleService?.Dispose();
        }
    }
}
