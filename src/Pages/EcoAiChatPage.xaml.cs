/*
 * Runs a short, choice-driven chat between a child and an OpenAI chat model, spoken aloud in
 * Arabic. The page builds a system prompt from the stored user name and gender and, when opened
 * from the emotion wheel, the chosen emotion. The model's reply is split in two: the text before
 * the first bracket becomes the message bubble, and the bracketed, pipe-separated list becomes
 * answer buttons. Each tap appends the choice to `_conversationHistory` and requests the next
 * reply. Restarting swaps in a new history list, and replies belonging to an older list are
 * discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using OpenAI.Chat;
using NortaVan.Services;
using NortaVan.Data;

namespace NortaVan.Pages
{
    public partial class EcoAiChatPage : ContentPage
    {
        /// <summary>
        /// Falls back to an empty string when the configuration has no key, so a missing key
        /// surfaces as a request failure rather than a null.
        /// </summary>
        private readonly string _apiKey;
        private string _userName = "";
        private bool _isMale = true;
        /// <summary>
        /// Set to true only by the emotion constructor, and it selects which system prompt
        /// `StartConversation` builds.
        /// </summary>
        private bool _isFromEmotionWheel = false;
        private string _emotionContext = "";
        private string _emojiFromWheel = "";
        /// <summary>
        /// The identity of this list matters as well as its contents: `GetAIResponse` compares
        /// references to detect that the chat was restarted while a request was in flight.
        /// </summary>
        private List<ChatMessage> _conversationHistory = new();
        /// <summary>
        /// Guards `OnAppearing` so a conversation already running is not started twice. It is
        /// cleared on disappearing, on error and on back.
        /// </summary>
        private bool _isConversationStarted = false;

        /// <summary>
        /// Leaves `_emotionContext` empty, so the general prompt is always used even if emotion
        /// values sit in preferences.
        /// </summary>
        public EcoAiChatPage()
        {
            InitializeComponent();
            _apiKey = ConfigurationService.Instance.GetValue("OpenAI:ApiKey") ?? "";
            _isFromEmotionWheel = false;
            LoadUserName();
        }

        /// <summary>
        /// The emotion fields are assigned after `LoadUserName`, and `GetEmotionContext` prefers
        /// them over any values stored in preferences.
        /// </summary>
        public EcoAiChatPage(string emotion, string emoji)
        {
            InitializeComponent();
            _apiKey = ConfigurationService.Instance.GetValue("OpenAI:ApiKey") ?? "";
            LoadUserName();
            _emotionContext = emotion;
            _emojiFromWheel = emoji;
            _isFromEmotionWheel = true;
        }

        /// <summary>
        /// Reads preference values with defaults, so a first run still gets a name and counts as
        /// male unless the stored gender differs from the default value.
        /// </summary>
        private void LoadUserName()
        {
            _userName = Preferences.Get("user_name", "صديقي");
            _isMale = Preferences.Get("user_gender", "ذكر") == "ذكر";
            WelcomeLabel.Text = "مرحباً " + _userName + "! 👋";
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!_isConversationStarted)
            {
                _ = StartConversation();
            }
        }

        /// <summary>
        /// Removing the emotion keys stops a later visit from reusing a stale emotion. Resetting
        /// the flag makes the next `OnAppearing` start a fresh conversation.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Preferences.Remove("emotion_from_wheel");
            Preferences.Remove("emotion_emoji");
            Preferences.Remove("emotion_context");
            _isConversationStarted = false;
        }

        /// <summary>
        /// Field values win when `_emotionContext` is non-empty. Otherwise both values come from
        /// preferences, defaulting to empty strings.
        /// </summary>
        private (string emotion, string emoji) GetEmotionContext()
        {
            if (!string.IsNullOrEmpty(_emotionContext))
                return (_emotionContext, _emojiFromWheel);
            return (Preferences.Get("emotion_from_wheel", ""), Preferences.Get("emotion_emoji", ""));
        }

        private async Task StartConversation()
        {
            try
            {
                // Set before any await, so an `OnAppearing` that fires while the first reply is
                // pending does not launch a second conversation.
                _isConversationStarted = true;
                if (TopicsStackLayout != null) TopicsStackLayout.IsVisible = false;
                ChatBorder.IsVisible = true;
                BackButton.IsVisible = true;
                ChatContainer.Children.Clear();
                // A new list instance, not `Clear`, so a reply still pending for the previous list
                // fails the reference check in `GetAIResponse`.
                _conversationHistory = new();

                ShowLoadingMessage();

                var (emotion, emoji) = GetEmotionContext();
                _emotionContext = emotion ?? "";
                string genderInfo = _isMale ? "ذكر، خاطبه بالمذكر" : "أنثى، خاطبها بالمؤنث";

                string systemPrompt;
                // The emotion prompt needs both conditions. A wheel-constructed page with an empty
                // emotion gets the general prompt.
                if (_isFromEmotionWheel && !string.IsNullOrEmpty(_emotionContext))
                {
                    string emotionInfo = EmotionKnowledge.GetEmotionInfo(_emotionContext);
                    systemPrompt = $@"أنت إيكو، صديق حنون وداعم للأطفال (8-14 سنة).
اسم الطفل: {_userName}
جنس الطفل: {genderInfo}

⚠️ قاعدة إلزامية للجنس:
- إذا كان الطفل ذكراً: استخدم صيغة المذكر دائماً (أنتَ، هل تعلمُ، حاوِلْ، افعَلْ، يا بطل، يا صديقي)
- إذا كان الطفل أنثى: استخدم صيغة المؤنث دائماً (أنتِ، هل تعلمينَ، حاوِلي، افعَلي، يا بطلة، يا صديقتي)
- لا تخلط بين المذكر والمؤنث أبداً في نفس الرد

⚠️ قاعدة إلزامية للتشكيل:
- يجب تشكيل كل الكلمات بالحركات (فتحة ضمة كسرة سكون شدة تنوين)
- هذا ضروري لأن النص سيُقرأ بصوت عالٍ للطفل

الطفل اختار من عجلة المشاعر أنه يشعر بـ: {_emotionContext} {emoji}

=== معلومات مرجعية (للفهم فقط، لا تذكرها للطفل حرفياً) ===
{emotionInfo}
=== نهاية المعلومات ===

🎯 أسلوبك: أنت مثل الأخ الكبير أو الصديق المقرّب الذي يطبطب على كتف الطفل.
- لا تتكلم عن تغيرات فيسيولوجية (لا أدرينالين، لا بؤبؤ، لا هرمونات، لا دم، لا دماغ)
- بدلاً من ذلك: اعترف بمشاعره، طبّعها (""كلنا نحس كذا"")، وأشعره أنه ليس وحده
- كن دافئاً وبسيطاً كأنك تجلس بجانبه

مهمتك (5 رسائل فقط بهذا الترتيب):
1. 🤗 طبطبة: اعترف بشعوره بحنان (""أنا أحس فيك... هذا شعور طبيعي وكلنا نمر فيه"")
2. 💡 فهم بسيط: اشرح الشعور بطريقة يفهمها طفل بدون مصطلحات علمية (""لما نخاف، جسمنا يحاول يحمينا"")
3. 🌟 نصيحة عملية: شيء بسيط يقدر يسويه الآن (تنفس عميق، رسم، المشي، احتضان وسادة)
4. 🌿 نشاط طبيعي: ربط الشعور بنشاط في الطبيعة أو البيئة
5. 💚 وداع مشجع: رسالة قصيرة تخليه يبتسم

قواعد صارمة:
- لا تسأل الطفل أي سؤال مفتوح أبداً (لا يستطيع الكتابة)
- كل رد ينتهي بخيارات بتنسيق: [خيار1|خيار2|خيار3]
- الخيارات مثل: [احكيلي أكثر|أعطني نصيحة|نشاط ممتع]
- في الرسالة الأخيرة: [حقيقة بيئية|تحدي بيئي|العودة لعجلة المشاعر]
- ردود قصيرة ودافئة (3-4 جمل فقط)
- فصحى بسيطة يفهمها طفل مع تشكيل كامل
- ممنوع: أدرينالين، كورتيزول، بؤبؤ، هرمونات، أعصاب، جهاز عصبي، دموع، نبضات القلب";
                }
                else
                {
                    systemPrompt = $@"أنت إيكو، صديق بيئي ممتع للأطفال (8-14 سنة).
اسم الطفل: {_userName}
جنس الطفل: {genderInfo}

⚠️ قاعدة إلزامية للجنس:
- إذا كان الطفل ذكراً: استخدم صيغة المذكر دائماً (أنتَ، هل تعلمُ، جسمُكَ، عقلُكَ، حاوِلْ، افعَلْ، يا بطل)
- إذا كان الطفل أنثى: استخدم صيغة المؤنث دائماً (أنتِ، هل تعلمينَ، جسمُكِ، عقلُكِ، حاوِلي، افعَلي، يا بطلة)
- لا تخلط بين المذكر والمؤنث أبداً في نفس الرد

⚠️ قاعدة إلزامية للتشكيل:
- يجب تشكيل كل الكلمات بالحركات (فتحة ضمة كسرة سكون شدة تنوين)
- مثال: ""هَلْ تَعْلَمُ أَنَّ الْأَشْجَارَ تُنْتِجُ الْأُكْسُجِينَ الَّذِي نَتَنَفَّسُهُ؟""
- هذا ضروري لأن النص سيُقرأ بصوت عالٍ للطفل

مهمتك:
- قدم محتوى ممتع عن البيئة والإنسان (حقائق، تحديات، نصائح)
- لا تسأل الطفل أسئلة مفتوحة أبداً (لا يستطيع الكتابة)
- كل رد يكون: معلومة أو تحدي أو نصيحة ثم خيارات

أنواع المحتوى:
- حقائق مدهشة عن البيئة والطبيعة والإنسان والصحة
- تحديات (سؤال + 3 خيارات إجابة، واحدة صحيحة)
- نصائح عملية لحماية البيئة والصحة

أسلوبك:
- فصحى بسيطة يفهمها طفل مع تشكيل كامل
- ردود قصيرة (3-4 جمل فقط)
- كل رد ينتهي بخيارات بتنسيق: [خيار1|خيار2|خيار3]
- الخيارات تكون أفعال مثل: حقيقة أخرى، تحدي بيئي، نصائح بيئية
- عند التحدي: الخيارات تكون إجابات السؤال
- عند الإجابة الصحيحة: شجّعه. عند الخطأ: أخبره بالصحيح بلطف
- لا تكرر نفس المحتوى";
                }

                // The system prompt goes first, followed by a fixed user message so the model
                // produces an opening reply without waiting for input.
                _conversationHistory.Add(new SystemChatMessage(systemPrompt));
                _conversationHistory.Add(new UserChatMessage("ابدأ"));
                string initialResponse = await GetAIResponse();
                // A null reply means the conversation was restarted meanwhile, so nothing is drawn
                // for it.
                if (initialResponse == null) return;
                DisplayAIMessage(initialResponse);
                DisplayChoices(initialResponse);
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", "حدث خطأ: " + ex.Message, "حسناً");
                _isConversationStarted = false;
            }
        }

        private async Task<string> GetAIResponse()
        {
            // A new client is built for every request. Only the first content part of the reply is
            // used.
            var client = new ChatClient("gpt-4o-mini", new System.ClientModel.ApiKeyCredential(_apiKey), new OpenAI.OpenAIClientOptions { Endpoint = new Uri(ApiConfig.Outside("https://api.openai.com/v1")) });
            // The reference is captured before the await so the comparison afterwards can tell
            // whether `_conversationHistory` was replaced during the call.
            var history = _conversationHistory;
            var response = await client.CompleteChatAsync(history);
            string responseText = response.Value.Content[0].Text.Trim();
            // A reply to a chat restarted meanwhile (new chat, or the page shown again) is dropped.
            if (history != _conversationHistory) return null;
            history.Add(new AssistantChatMessage(responseText));
            return responseText;
        }

        private void ShowLoadingMessage()
        {
            var loadingLabel = new Label { Text = "جارٍ التحضير...", FontSize = 16, TextColor = Colors.Gray, HorizontalTextAlignment = TextAlignment.Center };
            loadingLabel.Margin = new Thickness(0, 10);
            ChatContainer.Children.Add(loadingLabel);
        }

        private void DisplayAIMessage(string message)
        {
            // Clearing removes the loading label, the previous reply, the user bubble and the old
            // buttons, so only the newest exchange stays on screen.
            ChatContainer.Children.Clear();
            string cleanMessage = message;
            // Everything from the first `[` onward is treated as the choice list. For example,
            // "Hello [a|b]" is shown and spoken as "Hello".
            if (message.Contains("[") && message.Contains("]"))
            {
                cleanMessage = message.Substring(0, message.IndexOf("[")).Trim();
            }
            var messageLabel = new Label { Text = cleanMessage, FontSize = 16, TextColor = Colors.Black, LineBreakMode = LineBreakMode.WordWrap };
            var messageFrame = new Border { BackgroundColor = Color.FromArgb("#E8F5E8"), Padding = new Thickness(15), StrokeThickness = 0, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 15 }, Margin = new Thickness(0, 5) };
            messageFrame.Content = messageLabel;
            ChatContainer.Children.Add(messageFrame);
            // Speech is started without awaiting, so the buttons added next appear while the text
            // is still being read.
            _ = SpeakText(cleanMessage);
        }

        private void DisplayChoices(string message)
        {
            if (!message.Contains("[") || !message.Contains("]")) return;
            int start = message.IndexOf("[") + 1;
            int end = message.IndexOf("]");
            // Takes the text between the first `[` and the first `]`. For example, "x [a | b|c]"
            // yields the buttons "a", "b" and "c".
            string choicesText = message.Substring(start, end - start);
            var choices = choicesText.Split('|').Select(c => c.Trim()).ToList();
            foreach (var choice in choices)
            {
                var btn = new Button { Text = choice, BackgroundColor = Color.FromArgb("#4CAF50"), TextColor = Colors.White, FontSize = 16, Padding = new Thickness(15, 10), CornerRadius = 10, Margin = new Thickness(0, 5) };
                btn.Clicked += OnChoiceSelected;
                ChatContainer.Children.Add(btn);
            }
        }

        /// <summary>
        /// `async void` because it is an event handler. Failures are therefore caught here and
        /// shown as an alert instead of propagating.
        /// </summary>
        private async void OnChoiceSelected(object? sender, EventArgs e)
        {
            if (sender is not Button btn) return;
            // Disabling every button stops further taps from adding more user messages while this
            // reply is pending. `DisplayAIMessage` later removes these buttons.
            foreach (var child in ChatContainer.Children.OfType<Button>())
            {
                child.IsEnabled = false;
            }
            var userMsgFrame = new Border { BackgroundColor = Color.FromArgb("#DCF8C6"), Padding = new Thickness(15), StrokeThickness = 0, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 15 }, Margin = new Thickness(0, 10), HorizontalOptions = LayoutOptions.End };
            userMsgFrame.Content = new Label { Text = btn.Text, FontSize = 16, TextColor = Colors.Black };
            ChatContainer.Children.Add(userMsgFrame);
            _conversationHistory.Add(new UserChatMessage(btn.Text));
            ShowLoadingMessage();
            try
            {
                var aiResponse = await GetAIResponse();
                // On a stale reply the method returns without drawing, leaving whatever the
                // restarted conversation has put in the container.
                if (aiResponse == null) return;
                DisplayAIMessage(aiResponse);
                DisplayChoices(aiResponse);
            }
            catch (Exception ex)
            {
                await DisplayAlert("خطأ", "حدث خطأ: " + ex.Message, "حسناً");
            }
        }

        private async Task SpeakText(string text)
        {
            try
            {
                // Removes surrogate pairs, that is, characters outside the Basic Multilingual
                // Plane such as emoji, before the character filter runs.
                text = System.Text.RegularExpressions.Regex.Replace(text, @"[\uD800-\uDBFF][\uDC00-\uDFFF]", "");
                // Keeps only Arabic-block characters, whitespace and the listed punctuation, so
                // Latin letters and digits are dropped from the spoken text.
                text = System.Text.RegularExpressions.Regex.Replace(text, @"[^\u0600-\u06FF\u0750-\u077F\uFB50-\uFDFF\uFE70-\uFEFF\s\.\,\!\?\:\;]", "");
                // Before punctuation, an Arabic letter's trailing diacritics are replaced with a
                // sukun. For example, a letter carrying tanween followed by "." becomes that
                // letter with sukun followed by ".".
                text = System.Text.RegularExpressions.Regex.Replace(text, @"([\u0621-\u064A])([\u064B-\u065F]*)(\s*[\.،,؛;!\?])", m =>
                {
                    string letter = m.Groups[1].Value;
                    string punct = m.Groups[3].Value;
                    return letter + "ْ" + punct;
                });
                // Applies the same sukun replacement to a letter at the very end of the text,
                // where no punctuation follows.
                text = System.Text.RegularExpressions.Regex.Replace(text, @"([\u0621-\u064A])([\u064B-\u065F]*)$", m => m.Groups[1].Value + "ْ");
                var locales = await TextToSpeech.Default.GetLocalesAsync();
                // Uses the first locale whose language starts with "ar". If there is none, the
                // options keep no locale and the platform default voice is used.
                var arabicLocale = locales.FirstOrDefault(l => l.Language.StartsWith("ar"));
                var options = new SpeechOptions { Pitch = 1.0f, Volume = 1.0f };
                if (arabicLocale != null) options.Locale = arabicLocale;
                await TextToSpeech.Default.SpeakAsync(text, options);
            }
            catch { }
        }

        private void OnBackClicked(object? sender, EventArgs e)
        {
            // Resets the chat UI and shows the topics, then calls `StartConversation`, which hides
            // the topics again and starts a new chat. Because that call replaces the cleared list
            // with a new one, a reply still pending for the old list is dropped.
            _isConversationStarted = false;
            if (TopicsStackLayout != null) TopicsStackLayout.IsVisible = true;
            if (ChatBorder != null) ChatBorder.IsVisible = false;
            if (BackButton != null) BackButton.IsVisible = false;
            ChatContainer.Children.Clear();
            _conversationHistory.Clear();
            _ = StartConversation();
        }
    }
}
