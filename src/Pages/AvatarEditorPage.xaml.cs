/*
 * Lets a user build an avataaars.io avatar by stepping through fixed option lists, shows it as an
 * SVG preview in a web view, and saves the resulting URL to the user's API record and to local
 * storage. Startup first gets the gender from the API, falling back to Preferences. It then loads
 * the avatar URL from the API or a per-user cache and parses it into one string field and one
 * index field per feature. The Prev/Next, Random and Reset handlers change those fields and call
 * UpdateUI, which rebuilds the URL and refreshes the preview. Offline, the preview falls back to a
 * saved SVG file, then the saved URL, then a placeholder, and Save is disabled. Saving writes
 * Preferences keys, downloads the SVG into app data and then posts the URL to the API.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using NortaVan.Helpers;
using NortaVan.Services;

namespace NortaVan.Pages
{
    public partial class AvatarEditorPage : ContentPage
    {
        /// <summary>
        /// Read from Preferences "user_id" with 0 as the default, so a missing id becomes 0. It is
        /// part of every per-user Preferences key, the SVG file name and both API paths.
        /// </summary>
        private int _userId;
        /// <summary>
        /// Gender from the API or, when that gives null, from Preferences. It is written back to
        /// Preferences so the next offline start uses the last known value.
        /// </summary>
        private string _userGender;
        /// <summary>
        /// True only when _userGender equals the same literal that LoadUserData uses as the
        /// Preferences default. It selects which top, facial hair, clothing and clothing colour
        /// lists the handlers, SetDefaultAvatar and the index lookups use.
        /// </summary>
        private bool _isMale;
        /// <summary>
        /// Current selections, one per avatar URL parameter; BuildAvatarUrl writes them into the
        /// URL as they are. Only _avatarStyle, _backgroundColor and _graphicType start with values;
        /// the others stay null until a load or SetDefaultAvatar fills them.
        /// </summary>
        private string _avatarStyle = "Circle";
        private string _backgroundColor = "65C9FF";
        private string _topType;
        private string _accessoriesType;
        private string _hairColor;
        private string _facialHairType;
        private string _clotheType;
        private string _clotheColor;
        private string _graphicType = "Blank";
        private string _eyeType;
        private string _eyebrowType;
        private string _mouthType;
        private string _skinColor;
        /// <summary>
        /// URL built right after the avatar is loaded. OnCancelClicked compares the current
        /// BuildAvatarUrl result with it to detect unsaved changes, so both sides must come from
        /// the same builder.
        /// </summary>
        private string _originalAvatarUrl = "";
        
        /// <summary>
        /// Positions of the current selections in the lists the handlers step through. Prev/Next
        /// compute the next value from these, so they must be refreshed whenever the string fields
        /// are set some other way; UpdateIndicesFromValues does this after loading or resetting.
        /// </summary>
        private int _avatarStyleIndex = 0;
        private int _backgroundColorIndex = 0;
        private int _topIndex = 0;
        private int _hairColorIndex = 0;
        private int _facialHairIndex = 0;
        private int _accessoriesIndex = 0;
        private int _eyesIndex = 0;
        private int _eyebrowsIndex = 0;
        private int _mouthIndex = 0;
        private int _skinIndex = 0;
        private int _clothingTypeIndex = 0;
        private int _clothingColorIndex = 0;
        private int _graphicTypeIndex = 0;

        // خيارات الذكور
        private readonly string[] _maleTopOptions = new string[]
        {
            "NoHair", "Hat", "WinterHat1", "WinterHat2", "WinterHat3", "WinterHat4",
            "ShortHairDreads01", "ShortHairDreads02", "ShortHairFrizzle", "ShortHairShaggyMullet",
            "ShortHairShortCurly", "ShortHairShortFlat", "ShortHairShortRound", "ShortHairShortWaved",
            "ShortHairSides", "ShortHairTheCaesar", "ShortHairTheCaesarSidePart"
        };

        /// <summary>
        /// Both facial hair lists hold only "Blank", so the facial hair buttons always land on
        /// index 0.
        /// </summary>
        private readonly string[] _maleFacialHairOptions = new string[]
        {
            "Blank"
        };

        /// <summary>
        /// Unlike the female list, this one has no "GraphicShirt", so the graphic buttons do
        /// nothing for a male user unless a loaded URL already set that clothing.
        /// </summary>
        private readonly string[] _maleClothingOptions = new string[]
        {
            "BlazerShirt", "BlazerSweater", "Hoodie", "Overall", "ShirtCrewNeck", 
            "ShirtScoopNeck", "ShirtVNeck"
        };

        // خيارات الإناث
        private readonly string[] _femaleTopOptions = new string[]
        {
            "NoHair", "Hijab", "Hat", "WinterHat1", "WinterHat2", "WinterHat3", "WinterHat4",
            "LongHairBigHair", "LongHairBob", "LongHairBun", "LongHairCurly", "LongHairCurvy",
            "LongHairDreads", "LongHairFrida", "LongHairFro", "LongHairFroBand",
            "LongHairNotTooLong", "LongHairMiaWallace", "LongHairStraight", "LongHairStraight2",
            "LongHairStraightStrand", "ShortHairShortCurly", "ShortHairShortFlat",
            "ShortHairShortRound", "ShortHairShortWaved"
        };

        private readonly string[] _femaleFacialHairOptions = new string[]
        {
            "Blank"
        };

        /// <summary>
        /// The only clothing list containing "GraphicShirt", the value that adds the graphicType
        /// parameter and enables the graphic buttons.
        /// </summary>
        private readonly string[] _femaleClothingOptions = new string[]
        {
            "BlazerShirt", "BlazerSweater", "CollarSweater", "GraphicShirt", "Overall",
            "ShirtCrewNeck", "ShirtScoopNeck", "ShirtVNeck"
        };

        // باقي الخيارات
        private readonly string[] _avatarStyleOptions = new string[]
        {
            "Circle", "Transparent"
        };

        /// <summary>
        /// Hex colours without a leading '#'. UpdateUI adds the '#' only for display,
        /// BuildAvatarUrl sends them as they are, and both use them only when the style is
        /// "Circle".
        /// </summary>
        private readonly string[] _backgroundColorOptions = new string[]
        {
            "65C9FF", "ff0000", "00ff00", "0000ff", "ffff00", "ff00ff", 
            "00ffff", "ffa500", "ffc0cb", "000000", "ffffff", "808080"
        };

        /// <summary>
        /// Sent in the URL only while the clothing is "GraphicShirt"; otherwise the selection is
        /// kept but left out.
        /// </summary>
        private readonly string[] _graphicTypeOptions = new string[]
        {
            "Blank", "Bat", "Cumbia", "Deer", "Diamond", "Hola", "Pizza", 
            "Resist", "Selena", "Bear", "SkullOutline", "Skull"
        };

        private readonly string[] _hairColorOptions = new string[]
        {
            "Auburn", "Black", "Blonde", "BlondeGolden", "Brown", "BrownDark",
            "Platinum", "Red", "SilverGray"
        };

        private readonly string[] _accessoriesOptions = new string[]
        {
            "Blank", "Kurt", "Prescription01", "Prescription02", "Round", "Sunglasses", "Wayfarers"
        };

        private readonly string[] _eyesOptions = new string[]
        {
            "Default", "Close", "Cry", "Dizzy", "EyeRoll", "Happy", "Hearts",
            "Side", "Squint", "Surprised", "Wink", "WinkWacky"
        };

        private readonly string[] _eyebrowsOptions = new string[]
        {
            "Angry", "AngryNatural", "Default", "DefaultNatural", "FlatNatural",
            "RaisedExcited", "RaisedExcitedNatural", "SadConcerned", "SadConcernedNatural",
            "UnibrowNatural", "UpDown", "UpDownNatural"
        };

        private readonly string[] _mouthOptions = new string[]
        {
            "Concerned", "Default", "Disbelief", "Eating", "Grimace", "Sad", "ScreamOpen",
            "Serious", "Smile", "Tongue", "Twinkle", "Vomit"
        };

        private readonly string[] _skinOptions = new string[]
        {
            "Tanned", "Yellow", "Pale", "Light", "Brown", "DarkBrown", "Black"
        };

        private readonly string[] _maleClothingColorOptions = new string[]
        {
            "Black", "Blue01", "Blue02", "Blue03", "Gray01", "Gray02", "Heather",
            "PastelBlue", "PastelGreen", "PastelOrange", "PastelRed", "PastelYellow", "Red", "White"
        };

        /// <summary>
        /// Same as the male colour list plus "Pink", so the two lists hold 14 and 15 entries. Index
        /// 3 is "Blue03" in both, which SetDefaultAvatar relies on.
        /// </summary>
        private readonly string[] _femaleClothingColorOptions = new string[]
        {
            "Black", "Blue01", "Blue02", "Blue03", "Gray01", "Gray02", "Heather",
            "PastelBlue", "PastelGreen", "PastelOrange", "PastelRed", "PastelYellow", "Pink", "Red", "White"
        };

        public AvatarEditorPage()
        {
            InitializeComponent();
            // Started without awaiting. It runs synchronously up to its first await (the gender
            // request), so the constructor returns while loading continues in later continuations.
            InitializeAsync();
        }

        private bool CheckInternetConnection()
        {
            // Only full internet access counts as online. Constrained or local-only states count
            // as offline, which disables Save in the preview.
            return Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
        }

        private void ShowOfflineMessage()
        {
            // Placeholder for the 156×156 preview area plus an orange warning. It is used offline
            // when there is no readable saved SVG file and no saved URL.
            AvatarPreviewWebView.Source = new HtmlWebViewSource
            {
                Html = $@"<html><body style='display:flex;justify-content:center;align-items:center;height:156px;width:156px;background:transparent;font-family:Arial;margin:0;'>
                        <div style='text-align:center;'>
                            <div style='font-size:48px;margin-bottom:6px;'>🌱</div>
                            <p style='color:#999;font-size:11px;'>{Tr.L("غير متصل", "ئۆفلاینیت", "Offline")}</p>
                        </div>
                        </body></html>"
            };

            AvatarStatusLabel.Text = Tr.L("غير متصل بالإنترنت ⚠️", "پەیوەندیت بە ئینتەرنێت نییە ⚠️", "Not connected to internet ⚠️");
            AvatarStatusLabel.TextColor = Colors.Orange;
        }

        /// <summary>
        /// User data must load before the avatar because _isMale and _userId decide the option
        /// lists and cache keys. The connectivity handler is attached last (and again in
        /// OnAppearing) and removed in OnDisappearing.
        /// </summary>
        private async Task InitializeAsync()
        {
            await LoadUserData();
            // LoadSavedAvatar starts the load without waiting. When online, the UpdateUI call
            // below runs before the API reply, with fields that may still be null and show as
            // empty URL values. Offline, the cache path finishes synchronously first. Either load
            // posts its own UpdateUI when done.
            LoadSavedAvatar();
            UpdateUI();
            
            // Removing before adding keeps a single subscription if OnAppearing has already
            // attached the handler.
            Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
            Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        }

        private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // The preview rebuild touches the web view, the label and the Save button, so it is
            // posted to the main thread. On every change it re-runs the online/offline choice and
            // re-enables or disables Save.
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateAvatarPreview();
            });
        }

        /// <summary>
        /// The handler is attached again when this page shows again, e.g. after a page pushed over
        /// it is popped; removing it first keeps it attached once.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
            Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        }

        /// <summary>
        /// The handler is removed when the page disappears, and OnAppearing attaches it again.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
        }

        private async Task LoadUserData()
        {
            // With no stored id this is 0, and the API requests below use "/Users/0".
            _userId = Preferences.Get("user_id", 0);
            
            // Null when the request or parse fails or the record has no gender, which sends the
            // lookup to the stored preference and then to the default literal. For example, with
            // the API unreachable and nothing stored, the default literal is used and _isMale
            // becomes true.
            var gender = await GetGenderFromDatabase(_userId);
            _userGender = gender ?? Preferences.Get("user_gender", "ذكر");
            // Written back so a later start without the API still gets the gender last seen.
            Preferences.Set("user_gender", _userGender);
            
            _isMale = _userGender == "ذكر";
        }

        private void LoadSavedAvatar()
        {
            LoadAvatarAsync();
        }

        /// <summary>
        /// When online it takes the API path, which falls back to the cache by itself; when offline
        /// it uses the cache only. The catch covers anything escaping either path.
        /// </summary>
        private async Task LoadAvatarAsync()
        {
            try
            {
                if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
                {
                    await LoadAvatarFromApiAsync();
                    return;
                }

                LoadAvatarFromCache();
            }
            catch
            {
                LoadAvatarFromCache();
            }
        }

        private async Task LoadAvatarFromApiAsync()
        {
            try
            {
                using var httpClient = new HttpClient();
                // Same user endpoint as GetGenderFromDatabase, requested a second time here for
                // the avatar URL.
                var response = await httpClient.GetAsync($"{ApiConfig.ApiUrl}/Users/{_userId}");
                
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var userData = JsonSerializer.Deserialize<JsonElement>(jsonResponse);
                    
                    // TryGetProperty is case-sensitive, so only a camel-case "avatarUrl" matches.
                    // A non-string value makes GetString throw, which the catch turns into a cache
                    // load.
                    if (userData.TryGetProperty("avatarUrl", out var avatarUrlElement))
                    {
                        var avatarUrl = avatarUrlElement.GetString();
                        // Only URLs for avataaars.io are parsed. An empty or foreign URL, a
                        // non-success status or a missing property all end in LoadAvatarFromCache.
                        if (!string.IsNullOrEmpty(avatarUrl) && avatarUrl.Contains("avataaars.io"))
                        {
                            ParseAvatarUrl(avatarUrl);
                            AvatarStatusLabel.Text = Tr.L("تم تحميل الأفاتار من قاعدة البيانات", "ئاڤاتار لە بنکەدراوە بارکرا", "Avatar loaded from database");
                            // A successful API load is the only place this cache key is written,
                            // so offline starts show the avatar last read from the API.
                            Preferences.Set($"user_avatar_url_cache_{_userId}", avatarUrl);
                            // Rebuilt rather than copied from avatarUrl, because the stored URL
                            // may differ from BuildAvatarUrl output in order or parameters. Cancel
                            // compares builder output against builder output.
                            _originalAvatarUrl = BuildAvatarUrl();
                            // Posted to the main thread queue, so the preview rebuild runs after
                            // this method returns.
                            MainThread.BeginInvokeOnMainThread(UpdateUI);
                            return;
                        }
                    }
                }
                
                LoadAvatarFromCache();
            }
            catch (Exception)
            {
                LoadAvatarFromCache();
            }
        }

        private void LoadAvatarFromCache()
        {
            try
            {
                // Per-user key, so switching users on one device does not show another user's
                // cached avatar.
                var cachedAvatarUrl = Preferences.Get($"user_avatar_url_cache_{_userId}", "");
                
                if (!string.IsNullOrEmpty(cachedAvatarUrl) && cachedAvatarUrl.Contains("avataaars.io"))
                {
                    ParseAvatarUrl(cachedAvatarUrl);
                    AvatarStatusLabel.Text = Tr.L("تم تحميل الأفاتار من الذاكرة (بدون إنترنت)", "ئاڤاتار لە کاشدا بارکرا (بەبێ ئینتەرنێت)", "Avatar loaded from cache (offline)");
                    _originalAvatarUrl = BuildAvatarUrl();
                    MainThread.BeginInvokeOnMainThread(UpdateUI);
                }
                else
                {
                    // Reached when the cache is empty or holds a non-avataaars value. Every branch
                    // sets _originalAvatarUrl so cancel always has a baseline.
                    SetDefaultAvatar();
                    AvatarStatusLabel.Text = Tr.L("أفاتار افتراضي جديد", "ئاڤاتاری بنەڕەتی نوێ", "New default avatar");
                    _originalAvatarUrl = BuildAvatarUrl();
                    MainThread.BeginInvokeOnMainThread(UpdateUI);
                }
            }
            catch (Exception)
            {
                // Covers failures from Preferences or the label. It goes straight to defaults
                // without changing the status text.
                SetDefaultAvatar();
                _originalAvatarUrl = BuildAvatarUrl();
                MainThread.BeginInvokeOnMainThread(UpdateUI);
            }
        }

        private void SetDefaultAvatar()
        {
            // Fixed picks by index. Male gets top [11] "ShortHairShortFlat" and clothing [2]
            // "Hoodie"; female gets top [20] "LongHairStraightStrand" and clothing [1]
            // "BlazerSweater". Reordering an option array changes these defaults.
            if (_isMale)
            {
                _topType = _maleTopOptions[11];
                _facialHairType = _maleFacialHairOptions[0];
                _clotheType = _maleClothingOptions[2];
            }
            else
            {
                _topType = _femaleTopOptions[20];
                _facialHairType = _femaleFacialHairOptions[0];
                _clotheType = _femaleClothingOptions[1];
            }
            
            _avatarStyle = _avatarStyleOptions[0];
            _backgroundColor = _backgroundColorOptions[0];
            _accessoriesType = _accessoriesOptions[0];
            // Index 5 is "BrownDark". Below, clothing colour [3] is "Blue03", eyebrows [2]
            // "Default", mouth [8] "Smile" and skin [3] "Light"; the other features take the first
            // entry of their list.
            _hairColor = _hairColorOptions[5];
            
            var clothingColors = _isMale ? _maleClothingColorOptions : _femaleClothingColorOptions;
            _clotheColor = clothingColors[3];
            _graphicType = _graphicTypeOptions[0];
            _eyeType = _eyesOptions[0];
            _eyebrowType = _eyebrowsOptions[2];
            _mouthType = _mouthOptions[8];
            _skinColor = _skinOptions[3];
            
            // Recomputed so the Prev/Next buttons step from the default values and not from the
            // previous positions.
            UpdateIndicesFromValues();
        }

        private void ParseAvatarUrl(string url)
        {
            try
            {
                // A URL without a query string leaves every field unchanged and skips the index
                // refresh below.
                if (!url.Contains("?"))
                    return;

                // Takes the segment after the first '?'. Each '&' part must split into exactly two
                // pieces on '=', so parts with no '=' or extra '=' are skipped. Values are not
                // URL-decoded and unknown keys are ignored. Example:
                // "...?topType=Hat&foo=1&eyeType=Wink" sets only topType and eyeType.
                var paramsPart = url.Split('?')[1];
                var parameters = paramsPart.Split('&');

                foreach (var param in parameters)
                {
                    var keyValue = param.Split('=');
                    if (keyValue.Length == 2)
                    {
                        var key = keyValue[0];
                        var value = keyValue[1];

                        switch (key)
                        {
                            case "avatarStyle": _avatarStyle = PickOption(value, _avatarStyle, _avatarStyleOptions); break;
                            case "backgroundColor": _backgroundColor = PickOption(value, _backgroundColor, _backgroundColorOptions); break;
                            // Gender-split fields accept a value from either gender's list, so a
                            // value from the other list stays in the string field while its index
                            // falls back to 0. Example: a female user with topType
                            // "ShortHairDreads01" (male list only) keeps that top, gets _topIndex
                            // 0, and the next click shows "Hijab".
                            case "topType": _topType = PickOption(value, _topType, _maleTopOptions, _femaleTopOptions); break;
                            case "accessoriesType": _accessoriesType = PickOption(value, _accessoriesType, _accessoriesOptions); break;
                            case "hairColor": _hairColor = PickOption(value, _hairColor, _hairColorOptions); break;
                            case "facialHairType": _facialHairType = PickOption(value, _facialHairType, _maleFacialHairOptions, _femaleFacialHairOptions); break;
                            case "clotheType": _clotheType = PickOption(value, _clotheType, _maleClothingOptions, _femaleClothingOptions); break;
                            case "clotheColor": _clotheColor = PickOption(value, _clotheColor, _maleClothingColorOptions, _femaleClothingColorOptions); break;
                            case "graphicType": _graphicType = PickOption(value, _graphicType, _graphicTypeOptions); break;
                            case "eyeType": _eyeType = PickOption(value, _eyeType, _eyesOptions); break;
                            case "eyebrowType": _eyebrowType = PickOption(value, _eyebrowType, _eyebrowsOptions); break;
                            case "mouthType": _mouthType = PickOption(value, _mouthType, _mouthOptions); break;
                            case "skinColor": _skinColor = PickOption(value, _skinColor, _skinOptions); break;
                        }
                    }
                }

                // Run once after all parameters are read, so the indices match the final values.
                UpdateIndicesFromValues();
            }
            catch (Exception)
            {
                // Replaces every selection with the defaults, including any values parsed before
                // the failure.
                SetDefaultAvatar();
            }
        }

        /// <summary>
        /// Returns value when any given list contains it exactly, otherwise current. Array.IndexOf
        /// uses case-sensitive string equality, so "black" does not match "Black" and the current
        /// value stays, which may still be null on a first load.
        /// </summary>
        private static string PickOption(string value, string current, params string[][] options)
        {
            foreach (var list in options)
            {
                if (Array.IndexOf(list, value) >= 0)
                    return value;
            }
            return current;
        }

        private void UpdateIndicesFromValues()
        {
            // Uses the same gender lists as the Prev/Next handlers, so the indices are positions
            // in the lists those handlers step through.
            var currentTopOptions = _isMale ? _maleTopOptions : _femaleTopOptions;
            var currentFacialHairOptions = _isMale ? _maleFacialHairOptions : _femaleFacialHairOptions;
            var currentClothingOptions = _isMale ? _maleClothingOptions : _femaleClothingOptions;
            var currentClothingColorOptions = _isMale ? _maleClothingColorOptions : _femaleClothingColorOptions;
            
            // IndexOf returns -1 for a value absent from the list, null included, and Math.Max
            // turns that into 0. Example: _hairColor "Purple" gives -1, then 0, so Next selects
            // "Black".
            _avatarStyleIndex = Math.Max(0, Array.IndexOf(_avatarStyleOptions, _avatarStyle));
            _backgroundColorIndex = Math.Max(0, Array.IndexOf(_backgroundColorOptions, _backgroundColor));
            _topIndex = Math.Max(0, Array.IndexOf(currentTopOptions, _topType));
            _hairColorIndex = Math.Max(0, Array.IndexOf(_hairColorOptions, _hairColor));
            _facialHairIndex = Math.Max(0, Array.IndexOf(currentFacialHairOptions, _facialHairType));
            _accessoriesIndex = Math.Max(0, Array.IndexOf(_accessoriesOptions, _accessoriesType));
            _eyesIndex = Math.Max(0, Array.IndexOf(_eyesOptions, _eyeType));
            _eyebrowsIndex = Math.Max(0, Array.IndexOf(_eyebrowsOptions, _eyebrowType));
            _mouthIndex = Math.Max(0, Array.IndexOf(_mouthOptions, _mouthType));
            _skinIndex = Math.Max(0, Array.IndexOf(_skinOptions, _skinColor));
            _clothingTypeIndex = Math.Max(0, Array.IndexOf(currentClothingOptions, _clotheType));
            _clothingColorIndex = Math.Max(0, Array.IndexOf(currentClothingColorOptions, _clotheColor));
            _graphicTypeIndex = Math.Max(0, Array.IndexOf(_graphicTypeOptions, _graphicType));
        }

        private void UpdateUI()
        {
            // Status summary of style, background and graphic. UpdateAvatarPreview runs right
            // after and sets its own status text.
            var styleInfo = $"{Tr.L("نوع الخلفية", "جۆری پاشبنەما", "Background type")}: {_avatarStyle}";
            // The background colour is shown only for "Circle", matching BuildAvatarUrl, which
            // sends backgroundColor only for that style.
            if (_avatarStyle == "Circle")
            {
                styleInfo += $" | {Tr.L("لون الخلفية", "ڕەنگی پاشبنەما", "Background color")}: #{_backgroundColor}";
            }
            else
            {
                styleInfo += $" | {Tr.L("لون الخلفية", "ڕەنگی پاشبنەما", "Background color")}: {Tr.L("شفاف", "ڕوون", "Transparent")}";
            }
            if (_clotheType == "GraphicShirt")
            {
                styleInfo += $" | {Tr.L("رسومات", "وێنە", "Graphic")}: {_graphicType}";
            }
            AvatarStatusLabel.Text = styleInfo;

            UpdateAvatarPreview();
        }

        private async void UpdateAvatarPreview()
        {
            // async void, so callers do not wait, and quick clicks can leave several previews in
            // flight at once. Offline, it disables Save and tries the saved SVG file, then the
            // saved URL as an image, then the placeholder. Online, it enables Save, fetches the
            // SVG and embeds it in a 156-pixel page.
            try
            {
                var avatarUrl = BuildAvatarUrl();

                if (!CheckInternetConnection())
                {
                    SaveButton.IsEnabled = false;
                    SaveButton.Text = Tr.L("حفظ (يتطلب إنترنت)", "پاشەکەوتکردن (پێویستی بە ئینتەرنێت هەیە)", "Save (requires internet)");
                    SaveButton.BackgroundColor = Color.FromArgb("#BDBDBD");

                    // Path recorded by either SVG download during save; the File.Exists check
                    // covers a path whose file is no longer there.
                    var savedSvgPath = Preferences.Get($"user_avatar_svg_path_{_userId}", "");
                    if (!string.IsNullOrEmpty(savedSvgPath) && File.Exists(savedSvgPath))
                    {
                        try
                        {
                            var cachedSvgContent = File.ReadAllText(savedSvgPath);
                            // Swaps the server's 264×280 size attributes for 156×156 with a
                            // viewBox so the drawing scales to fit. The scale is min(156/264,
                            // 156/280) ≈ 0.557, which gives about 147×156, centred. If the file
                            // already has the swapped attributes the text is not found and nothing
                            // changes.
                            cachedSvgContent = cachedSvgContent.Replace("width=\"264px\" height=\"280px\"", 
                                                         "width=\"156px\" height=\"156px\" viewBox=\"0 0 264 280\" preserveAspectRatio=\"xMidYMid meet\"");
                            
                            AvatarPreviewWebView.Source = new HtmlWebViewSource
                            {
                                Html = $@"<html>
                                    <head>
                                        <meta name='viewport' content='width=156, initial-scale=1.0, maximum-scale=1.0'>
                                        <style>
                                            * {{ margin: 0; padding: 0; box-sizing: border-box; }}
                                            html, body {{
                                                width: 156px;
                                                height: 156px;
                                                overflow: hidden;
                                                background: transparent;
                                            }}
                                            body {{
                                                display: flex;
                                                justify-content: center;
                                                align-items: center;
                                            }}
                                            .avatar-container {{
                                                width: 156px;
                                                height: 156px;
                                                overflow: hidden;
                                                display: flex;
                                                justify-content: center;
                                                align-items: center;
                                            }}
                                            svg {{
                                                width: 156px !important;
                                                height: 156px !important;
                                            }}
                                        </style>
                                    </head>
                                    <body>
                                        <div class='avatar-container'>
                                            {cachedSvgContent}
                                        </div>
                                    </body>
                                </html>"
                            };
                            
                            AvatarStatusLabel.Text = Tr.L("عرض آخر أفاتار محفوظ (غير متصل) ⚠️", "نوێترین ئاڤاتاری پاشەکەوتکراو پیشاندرا (ئۆفلاین) ⚠️", "Showing last saved avatar (offline) ⚠️");
                            AvatarStatusLabel.TextColor = Colors.Orange;
                            return;
                        }
                        catch
                        {
                            // A read failure drops straight to the placeholder, without trying the
                            // saved URL.
                            ShowOfflineMessage();
                            return;
                        }
                    }

                    // This key holds the avatar URL written by OnSaveClicked. The image still
                    // needs the network, and its onerror handler swaps in the placeholder icon
                    // when the URL cannot load.
                    var savedPngUrl = Preferences.Get($"user_avatar_url_{_userId}", "");
                    if (!string.IsNullOrEmpty(savedPngUrl))
                    {
                        AvatarPreviewWebView.Source = new HtmlWebViewSource
                        {
                            Html = $@"<html>
<body style='margin:0;padding:0;background:transparent;display:flex;justify-content:center;align-items:center;width:156px;height:156px;overflow:hidden;'>
    <img src='{WebUtility.HtmlEncode(savedPngUrl)}' style='width:156px;height:156px;object-fit:cover;' onerror=""this.outerHTML='<div style=text-align:center><div style=font-size:48px>🌱</div></div>';"" />
</body>
</html>"
                        };
                        AvatarStatusLabel.Text = Tr.L("محاولة عرض الأفاتار (غير متصل) ⚠️", "هەوڵدان بۆ پیشاندانی ئاڤاتار (ئۆفلاین) ⚠️", "Attempting to show avatar (offline) ⚠️");
                        AvatarStatusLabel.TextColor = Colors.Orange;
                        return;
                    }

                    ShowOfflineMessage();
                    return;
                }

                SaveButton.IsEnabled = true;
                SaveButton.Text = Tr.L("حفظ", "پاشەکەوتکردن", "Save");
                SaveButton.BackgroundColor = Color.FromArgb("#1A1A1A");

                AvatarStatusLabel.Text = Tr.L("جاري تحميل الأفاتار...", "ئاڤاتار باردەکرێت...", "Loading avatar...");

                using var httpClient = new HttpClient();
                // BuildAvatarUrl output always contains '?', so "&format=svg" is what gets
                // appended here.
                var svgUrl = avatarUrl + (avatarUrl.Contains("?") ? "&format=svg" : "?format=svg");
                var svgContent = await httpClient.GetStringAsync(ApiConfig.Outside(svgUrl));
                // A later change started its own preview meanwhile; this older reply is dropped.
                if (avatarUrl != BuildAvatarUrl()) return;
                
                // The stale-reply check above has already passed, so this SVG belongs to the
                // current selections.
                AvatarPreviewWebView.Source = new HtmlWebViewSource
                {
                    Html = $@"<html>
                        <head>
                            <meta name='viewport' content='width=156, initial-scale=1.0, maximum-scale=1.0'>
                            <style>
                                * {{ margin: 0; padding: 0; box-sizing: border-box; }}
                                html, body {{
                                    width: 156px;
                                    height: 156px;
                                    overflow: hidden;
                                    background: transparent;
                                }}
                                body {{
                                    display: flex;
                                    justify-content: center;
                                    align-items: center;
                                }}
                                .avatar-container {{
                                    width: 156px;
                                    height: 156px;
                                    overflow: hidden;
                                    display: flex;
                                    justify-content: center;
                                    align-items: center;
                                }}
                                svg {{
                                    width: 156px !important;
                                    height: 156px !important;
                                    max-width: 156px;
                                    max-height: 156px;
                                }}
                            </style>
                        </head>
                        <body>
                            <div class='avatar-container'>
                                {svgContent}
                            </div>
                        </body>
                    </html>"
                };

                AvatarStatusLabel.Text = Tr.L("تم تحديث الأفاتار ✓", "ئاڤاتار نوێکرایەوە ✓", "Avatar updated ✓");
                AvatarStatusLabel.TextColor = Color.FromArgb("#9E9E9E");
            }
            catch (Exception)
            {
                // Any failure, such as a request error or an unreachable host, makes the web view
                // load the URL itself through ApiConfig.Outside, bypassing the embedded SVG page.
                AvatarPreviewWebView.Source = ApiConfig.Outside(BuildAvatarUrl());
                AvatarStatusLabel.Text = Tr.L("تم تحديث الأفاتار (وضع الطوارئ)", "ئاڤاتار نوێکرایەوە (دۆخی فریاگوزاری)", "Avatar updated (fallback mode)");
                AvatarStatusLabel.TextColor = Color.FromArgb("#FF9800");
            }
        }

        private string BuildAvatarUrl()
        {
            var url = new StringBuilder("https://avataaars.io/");
            
            url.Append($"?avatarStyle={_avatarStyle}");
            
            if (_avatarStyle == "Circle")
            {
                url.Append($"&backgroundColor={_backgroundColor}");
            }
            
            url.Append($"&topType={_topType}");
            url.Append($"&accessoriesType={_accessoriesType}");
            url.Append($"&hairColor={_hairColor}");
            url.Append($"&facialHairType={_facialHairType}");
            url.Append($"&clotheType={_clotheType}");
            url.Append($"&clotheColor={_clotheColor}");
            
            if (_clotheType == "GraphicShirt")
            {
                url.Append($"&graphicType={_graphicType}");
            }
            
            url.Append($"&eyeType={_eyeType}");
            url.Append($"&eyebrowType={_eyebrowType}");
            url.Append($"&mouthType={_mouthType}");
            url.Append($"&skinColor={_skinColor}");

            return url.ToString();
        }

        private void OnAvatarStylePrevClicked(object sender, EventArgs e)
        {
            // Adding Length before % keeps the index non-negative: with 2 styles at index 0, (0 -
            // 1 + 2) % 2 = 1. Every Prev handler below wraps this way.
            _avatarStyleIndex = (_avatarStyleIndex - 1 + _avatarStyleOptions.Length) % _avatarStyleOptions.Length;
            _avatarStyle = _avatarStyleOptions[_avatarStyleIndex];
            UpdateUI();
        }

        private void OnAvatarStyleNextClicked(object sender, EventArgs e)
        {
            // Next wraps to 0 past the end: with 2 styles at index 1, (1 + 1) % 2 = 0. Every Next
            // handler below wraps this way.
            _avatarStyleIndex = (_avatarStyleIndex + 1) % _avatarStyleOptions.Length;
            _avatarStyle = _avatarStyleOptions[_avatarStyleIndex];
            UpdateUI();
        }

        private void OnGraphicTypePrevClicked(object sender, EventArgs e)
        {
            // The graphic only appears with "GraphicShirt"; otherwise the click is ignored and the
            // preview is not rebuilt.
            if (_clotheType == "GraphicShirt")
            {
                _graphicTypeIndex = (_graphicTypeIndex - 1 + _graphicTypeOptions.Length) % _graphicTypeOptions.Length;
                _graphicType = _graphicTypeOptions[_graphicTypeIndex];
                UpdateUI();
            }
        }

        private void OnGraphicTypeNextClicked(object sender, EventArgs e)
        {
            if (_clotheType == "GraphicShirt")
            {
                _graphicTypeIndex = (_graphicTypeIndex + 1) % _graphicTypeOptions.Length;
                _graphicType = _graphicTypeOptions[_graphicTypeIndex];
                UpdateUI();
            }
        }

        private void OnHairPrevClicked(object sender, EventArgs e)
        {
            // The gender list is chosen per click. _topIndex is read as a position in that list,
            // which holds because UpdateIndicesFromValues and OnRandomClicked set it against the
            // same list.
            var currentOptions = _isMale ? _maleTopOptions : _femaleTopOptions;
            _topIndex = (_topIndex - 1 + currentOptions.Length) % currentOptions.Length;
            _topType = currentOptions[_topIndex];
            UpdateUI();
        }

        private void OnHairNextClicked(object sender, EventArgs e)
        {
            var currentOptions = _isMale ? _maleTopOptions : _femaleTopOptions;
            _topIndex = (_topIndex + 1) % currentOptions.Length;
            _topType = currentOptions[_topIndex];
            UpdateUI();
        }

        private void OnHairColorPrevClicked(object sender, EventArgs e)
        {
            _hairColorIndex = (_hairColorIndex - 1 + _hairColorOptions.Length) % _hairColorOptions.Length;
            _hairColor = _hairColorOptions[_hairColorIndex];
            UpdateUI();
        }

        private void OnHairColorNextClicked(object sender, EventArgs e)
        {
            _hairColorIndex = (_hairColorIndex + 1) % _hairColorOptions.Length;
            _hairColor = _hairColorOptions[_hairColorIndex];
            UpdateUI();
        }

        private void OnFacialHairPrevClicked(object sender, EventArgs e)
        {
            var currentOptions = _isMale ? _maleFacialHairOptions : _femaleFacialHairOptions;
            // With one element the wrap gives (0 - 1 + 1) % 1 = 0, so the value is always "Blank".
            _facialHairIndex = (_facialHairIndex - 1 + currentOptions.Length) % currentOptions.Length;
            _facialHairType = currentOptions[_facialHairIndex];
            UpdateUI();
        }

        private void OnFacialHairNextClicked(object sender, EventArgs e)
        {
            var currentOptions = _isMale ? _maleFacialHairOptions : _femaleFacialHairOptions;
            _facialHairIndex = (_facialHairIndex + 1) % currentOptions.Length;
            _facialHairType = currentOptions[_facialHairIndex];
            UpdateUI();
        }

        private void OnAccessoriesPrevClicked(object sender, EventArgs e)
        {
            _accessoriesIndex = (_accessoriesIndex - 1 + _accessoriesOptions.Length) % _accessoriesOptions.Length;
            _accessoriesType = _accessoriesOptions[_accessoriesIndex];
            UpdateUI();
        }

        private void OnAccessoriesNextClicked(object sender, EventArgs e)
        {
            _accessoriesIndex = (_accessoriesIndex + 1) % _accessoriesOptions.Length;
            _accessoriesType = _accessoriesOptions[_accessoriesIndex];
            UpdateUI();
        }

        private void OnEyesPrevClicked(object sender, EventArgs e)
        {
            _eyesIndex = (_eyesIndex - 1 + _eyesOptions.Length) % _eyesOptions.Length;
            _eyeType = _eyesOptions[_eyesIndex];
            UpdateUI();
        }

        private void OnEyesNextClicked(object sender, EventArgs e)
        {
            _eyesIndex = (_eyesIndex + 1) % _eyesOptions.Length;
            _eyeType = _eyesOptions[_eyesIndex];
            UpdateUI();
        }

        private void OnEyebrowsPrevClicked(object sender, EventArgs e)
        {
            _eyebrowsIndex = (_eyebrowsIndex - 1 + _eyebrowsOptions.Length) % _eyebrowsOptions.Length;
            _eyebrowType = _eyebrowsOptions[_eyebrowsIndex];
            UpdateUI();
        }

        private void OnEyebrowsNextClicked(object sender, EventArgs e)
        {
            _eyebrowsIndex = (_eyebrowsIndex + 1) % _eyebrowsOptions.Length;
            _eyebrowType = _eyebrowsOptions[_eyebrowsIndex];
            UpdateUI();
        }

        private void OnMouthPrevClicked(object sender, EventArgs e)
        {
            _mouthIndex = (_mouthIndex - 1 + _mouthOptions.Length) % _mouthOptions.Length;
            _mouthType = _mouthOptions[_mouthIndex];
            UpdateUI();
        }

        private void OnMouthNextClicked(object sender, EventArgs e)
        {
            _mouthIndex = (_mouthIndex + 1) % _mouthOptions.Length;
            _mouthType = _mouthOptions[_mouthIndex];
            UpdateUI();
        }

        private void OnSkinColorPrevClicked(object sender, EventArgs e)
        {
            _skinIndex = (_skinIndex - 1 + _skinOptions.Length) % _skinOptions.Length;
            _skinColor = _skinOptions[_skinIndex];
            UpdateUI();
        }

        private void OnSkinColorNextClicked(object sender, EventArgs e)
        {
            _skinIndex = (_skinIndex + 1) % _skinOptions.Length;
            _skinColor = _skinOptions[_skinIndex];
            UpdateUI();
        }

        private void OnClothingTypePrevClicked(object sender, EventArgs e)
        {
            // Stepping onto or off "GraphicShirt" adds or drops the graphicType parameter and the
            // graphic line in the status text.
            var currentOptions = _isMale ? _maleClothingOptions : _femaleClothingOptions;
            _clothingTypeIndex = (_clothingTypeIndex - 1 + currentOptions.Length) % currentOptions.Length;
            _clotheType = currentOptions[_clothingTypeIndex];
            UpdateUI();
        }

        private void OnClothingTypeNextClicked(object sender, EventArgs e)
        {
            var currentOptions = _isMale ? _maleClothingOptions : _femaleClothingOptions;
            _clothingTypeIndex = (_clothingTypeIndex + 1) % currentOptions.Length;
            _clotheType = currentOptions[_clothingTypeIndex];
            UpdateUI();
        }

        private void OnClothingColorPrevClicked(object sender, EventArgs e)
        {
            // The two colour lists differ in length (14 and 15). The index stays in range because
            // _isMale is set only during loading.
            var currentOptions = _isMale ? _maleClothingColorOptions : _femaleClothingColorOptions;
            _clothingColorIndex = (_clothingColorIndex - 1 + currentOptions.Length) % currentOptions.Length;
            _clotheColor = currentOptions[_clothingColorIndex];
            UpdateUI();
        }

        private void OnClothingColorNextClicked(object sender, EventArgs e)
        {
            var currentOptions = _isMale ? _maleClothingColorOptions : _femaleClothingColorOptions;
            _clothingColorIndex = (_clothingColorIndex + 1) % currentOptions.Length;
            _clotheColor = currentOptions[_clothingColorIndex];
            UpdateUI();
        }

        private void OnRandomClicked(object sender, EventArgs e)
        {
            // A new Random per click. Every index and value is reassigned together so strings and
            // indices stay in step.
            var random = new Random();
            var currentTopOptions = _isMale ? _maleTopOptions : _femaleTopOptions;
            var currentFacialHairOptions = _isMale ? _maleFacialHairOptions : _femaleFacialHairOptions;
            var currentClothingOptions = _isMale ? _maleClothingOptions : _femaleClothingOptions;
            var currentClothingColorOptions = _isMale ? _maleClothingColorOptions : _femaleClothingColorOptions;
            
            _avatarStyleIndex = random.Next(_avatarStyleOptions.Length);
            _avatarStyle = _avatarStyleOptions[_avatarStyleIndex];
            
            _backgroundColorIndex = random.Next(_backgroundColorOptions.Length);
            _backgroundColor = _backgroundColorOptions[_backgroundColorIndex];
            
            _topIndex = random.Next(currentTopOptions.Length);
            _topType = currentTopOptions[_topIndex];
            
            _hairColorIndex = random.Next(_hairColorOptions.Length);
            _hairColor = _hairColorOptions[_hairColorIndex];
            
            _facialHairIndex = random.Next(currentFacialHairOptions.Length);
            _facialHairType = currentFacialHairOptions[_facialHairIndex];
            
            _accessoriesIndex = random.Next(_accessoriesOptions.Length);
            _accessoriesType = _accessoriesOptions[_accessoriesIndex];
            
            _eyesIndex = random.Next(_eyesOptions.Length);
            _eyeType = _eyesOptions[_eyesIndex];
            
            _eyebrowsIndex = random.Next(_eyebrowsOptions.Length);
            _eyebrowType = _eyebrowsOptions[_eyebrowsIndex];
            
            _mouthIndex = random.Next(_mouthOptions.Length);
            _mouthType = _mouthOptions[_mouthIndex];
            
            _skinIndex = random.Next(_skinOptions.Length);
            _skinColor = _skinOptions[_skinIndex];
            
            _clothingTypeIndex = random.Next(currentClothingOptions.Length);
            _clotheType = currentClothingOptions[_clothingTypeIndex];
            
            _clothingColorIndex = random.Next(currentClothingColorOptions.Length);
            _clotheColor = currentClothingColorOptions[_clothingColorIndex];
            
            // A graphic is drawn even when the clothing is not "GraphicShirt"; it stays out of the
            // URL until the clothing changes to that.
            _graphicTypeIndex = random.Next(_graphicTypeOptions.Length);
            _graphicType = _graphicTypeOptions[_graphicTypeIndex];
            
            UpdateUI();
            // Set after UpdateUI so it replaces the text UpdateUI wrote and the loading text from
            // the synchronous part of the online preview. The preview's completion later writes
            // its own status.
            AvatarStatusLabel.Text = Tr.L("تم إنشاء أفاتار عشوائي!", "ئاڤاتاری هەڕەمەکی دروستکرا!", "A random avatar was created!");
        }

        private void OnResetClicked(object sender, EventArgs e)
        {
            // Resets to SetDefaultAvatar's fixed picks, not to the avatar loaded at start.
            // _originalAvatarUrl is untouched, so cancel still asks for confirmation when the
            // defaults differ from the loaded avatar.
            SetDefaultAvatar();
            UpdateUI();
            AvatarStatusLabel.Text = Tr.L("تم إعادة التعيين للإعدادات الافتراضية", "گەڕایەوە بۆ ڕێکخستنی بنەڕەتی", "Reset to default settings");
        }

        /// <summary>
        /// Save continues when the local SVG download fails: that step is in its own try, and a
        /// failure only changes the status text. A failed database update is rethrown to the outer
        /// catch, which shows the error and stays on the page; it also sees failures from the
        /// preference writes, the alert or PopAsync.
        /// </summary>
        private async void OnSaveClicked(object sender, EventArgs e)
        {
            // Checked before anything is written, so nothing is stored when offline.
            if (!CheckInternetConnection())
            {
                await DisplayAlert(Tr.L("خطأ", "هەڵە", "Error"), Tr.L("لا يمكن حفظ الأفاتار بدون اتصال بالإنترنت", "نەتوانرێت ئاڤاتار پاشەکەوت بکرێت بەبێ پەیوەندی ئینتەرنێت", "Cannot save the avatar without an internet connection"), Tr.L("موافق", "باشە", "OK"));
                return;
            }

            try
            {
                AvatarStatusLabel.Text = Tr.L("جاري حفظ الأفاتار...", "ئاڤاتار پاشەکەوت دەکرێت...", "Saving avatar...");

                var avatarUrl = BuildAvatarUrl();

                // Stored before any network step, so even a failed save leaves these keys holding
                // the new URL, and the offline preview will show it.
                Preferences.Set($"user_avatar_url_{_userId}", avatarUrl);
                // A single key shared by all users, unlike the per-user key above.
                Preferences.Set("user_avatar", avatarUrl);

                try
                {
                    AvatarStatusLabel.Text = Tr.L("جاري تحميل الأفاتار...", "ئاڤاتار باردەکرێت...", "Loading avatar...");
                    
                    // The first download writes a resized SVG. After a successful database update,
                    // SaveAvatarToDatabase downloads again and overwrites the same file with the
                    // server's unchanged size attributes.
                    await DownloadAndSaveAvatarSvg(avatarUrl);

                    AvatarStatusLabel.Text = Tr.L("تم حفظ الأفاتار محلياً", "ئاڤاتار لۆکالی پاشەکەوتکرا", "Avatar saved locally");
                }
                catch (Exception)
                {
                    AvatarStatusLabel.Text = Tr.L("تعذر حفظ الأفاتار محلياً (سيتم المتابعة)", "نەتوانرا ئاڤاتار لۆکالی پاشەکەوت بکرێت (بەردەوام دەبین)", "Couldn't save avatar locally (continuing)");
                }

                try
                {
                    AvatarStatusLabel.Text = Tr.L("جاري حفظ في قاعدة البيانات...", "لە بنکەدراوەدا پاشەکەوت دەکرێت...", "Saving to database...");
                    await SaveAvatarToDatabase(avatarUrl);
                    AvatarStatusLabel.Text = Tr.L("تم حفظ الأفاتار في قاعدة البيانات", "ئاڤاتار لە بنکەدراوەدا پاشەکەوتکرا", "Avatar saved to database");
                }
                catch (Exception)
                {
                    AvatarStatusLabel.Text = Tr.L("تعذر حفظ في قاعدة البيانات (سيتم المتابعة)", "نەتوانرا لە بنکەدراوەدا پاشەکەوت بکرێت (بەردەوام دەبین)", "Couldn't save to database (continuing)");
                    // Rethrown so the outer catch shows the error alert and the page stays open.
                    throw;
                }

                await DisplayAlert(
                    Tr.L("تم الحفظ", "پاشەکەوتکرا", "Saved"),
                    Tr.L("تم حفظ الأفاتار بنجاح!", "ئاڤاتار بە سەرکەوتوویی پاشەکەوتکرا!", "The avatar was saved successfully!"),
                    Tr.L("ممتاز", "نایابە", "Excellent")
                );

                // Leaves the page only after the success alert is dismissed.
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                AvatarStatusLabel.Text = Tr.L("فشل في حفظ الأفاتار", "پاشەکەوتکردنی ئاڤاتار سەرکەوتوو نەبوو", "Failed to save avatar");
                
                await DisplayAlert(
                    Tr.L("خطأ", "هەڵە", "Error"),
                    $"{Tr.L("فشل في حفظ الأفاتار", "پاشەکەوتکردنی ئاڤاتار سەرکەوتوو نەبوو", "Failed to save avatar")}:\n{ex.Message}",
                    Tr.L("موافق", "باشە", "OK")
                );
            }
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            // Unchanged selections pop immediately. Changed ones ask first, and "No, stay" returns
            // false, which keeps the page open.
            var currentAvatarUrl = BuildAvatarUrl();
            
            if (currentAvatarUrl != _originalAvatarUrl)
            {
                var cancelAction = await DisplayAlert(
                    Tr.L("إلغاء التعديل", "هەڵوەشاندنەوەی دەستکاری", "Cancel Edit"),
                    Tr.L("لديك تغييرات غير محفوظة. هل أنت متأكد من إلغاء التعديل؟", "گۆڕانکارییەکانت پاشەکەوت نەکراون. دڵنیایت لە هەڵوەشاندنەوەی دەستکاری؟", "You have unsaved changes. Are you sure you want to cancel editing?"),
                    Tr.L("نعم، إلغاء", "بەڵێ، هەڵوەشاندنەوە", "Yes, cancel"),
                    Tr.L("لا، البقاء", "نا، بمێنمەوە", "No, stay")
                );

                if (!cancelAction) return;
            }

            await Navigation.PopAsync();
        }

        private async void OnCopyUrlClicked(object sender, EventArgs e)
        {
        }

        private async Task DownloadAndSaveAvatarSvg(string avatarUrl)
        {
            // Each failure is rethrown as a new Exception with its own message, which
            // OnSaveClicked's inner catch turns into a status note before carrying on.
            try
            {
                using var httpClient = new HttpClient();
                // When the 30-second limit passes, HttpClient throws TaskCanceledException,
                // handled by the second catch below.
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                
                httpClient.DefaultRequestHeaders.Add("User-Agent", "AvatarEditor/1.0");
                
                var svgUrl = avatarUrl;
                
                if (svgUrl.Contains("avataaars.io"))
                {
                    // Adds the format parameter only when the URL lacks one, so it is never
                    // doubled.
                    if (!svgUrl.Contains("format=svg"))
                    {
                        svgUrl += svgUrl.Contains("?") ? "&format=svg" : "?format=svg";
                    }
                }
                else if (svgUrl.Contains("getavataaars.com") && !svgUrl.EndsWith(".svg"))
                {
                    svgUrl += ".svg";
                }
                
                var response = await httpClient.GetAsync(ApiConfig.Outside(svgUrl));
                response.EnsureSuccessStatusCode();

                var svgContent = await response.Content.ReadAsStringAsync();
                
                // Rejects bodies without both an opening and a closing svg tag, for example an
                // HTML error page served with a success status.
                if (!svgContent.Contains("<svg") || !svgContent.Contains("</svg>"))
                {
                    throw new Exception("Invalid SVG content received");
                }

                // The literal includes "svg " so only the root element's attributes match. If the
                // server's spacing or units differ, nothing changes and the preview's CSS still
                // forces 156 pixels.
                svgContent = svgContent.Replace("svg width=\"264px\" height=\"280px\"", "svg width=\"156px\" height=\"156px\" viewBox=\"0 0 264 280\" preserveAspectRatio=\"xMidYMid meet\"");

                var avatarPath = Path.Combine(FileSystem.AppDataDirectory, $"avatar_{_userId}.svg");
                
                await File.WriteAllTextAsync(avatarPath, svgContent);

                // The offline preview reads this path.
                Preferences.Set($"user_avatar_svg_path_{_userId}", avatarPath);
            }
            catch (HttpRequestException httpEx)
            {
                throw new Exception($"فشل في تحميل الأفاتار من الخادم: {httpEx.Message}");
            }
            catch (TaskCanceledException)
            {
                throw new Exception("انتهت مهلة تحميل الأفاتار. تحقق من اتصال الإنترنت.");
            }
            catch (Exception ex)
            {
                throw new Exception($"خطأ في حفظ الأفاتار: {ex.Message}");
            }
        }

        private async Task SaveAvatarToDatabase(string avatarUrl)
        {
            try
            {
                using var httpClient = new HttpClient();
                
                // Sends {"AvatarUrl": "..."}; System.Text.Json keeps the anonymous property name
                // as written.
                var json = JsonSerializer.Serialize(new { AvatarUrl = avatarUrl });
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync($"{ApiConfig.ApiUrl}/Users/{_userId}/update-avatar", content);
                
                if (response.IsSuccessStatusCode)
                {
                    // Runs only after a success status, refreshing the local SVG file from the
                    // same URL.
                    await DownloadAndCacheAvatarSvg(avatarUrl);
                }
                else
                {
                    // A non-success status becomes an exception carrying the status code, which
                    // reaches OnSaveClicked's inner catch.
                    throw new Exception($"فشل حفظ الأفاتار (الكود: {response.StatusCode})");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same download as DownloadAndSaveAvatarSvg, but without the User-Agent header or the size
        /// replacement. It writes the same file path and Preferences key, and errors are swallowed,
        /// so a failure here never changes the save result.
        /// </summary>
        private async Task DownloadAndCacheAvatarSvg(string avatarUrl)
        {
            try
            {
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                
                var svgUrl = avatarUrl;
                // The builder URL has no format parameter yet, so "&format=svg" is appended.
                if (!svgUrl.Contains("format=svg"))
                {
                    svgUrl += svgUrl.Contains("?") ? "&format=svg" : "?format=svg";
                }
                
                var response = await httpClient.GetAsync(ApiConfig.Outside(svgUrl));
                response.EnsureSuccessStatusCode();

                var svgContent = await response.Content.ReadAsStringAsync();
                
                if (!svgContent.Contains("<svg") || !svgContent.Contains("</svg>"))
                {
                    throw new Exception("محتوى SVG غير صالح");
                }

                var avatarPath = Path.Combine(FileSystem.AppDataDirectory, $"avatar_{_userId}.svg");
                
                await File.WriteAllTextAsync(avatarPath, svgContent);
                Preferences.Set($"user_avatar_svg_path_{_userId}", avatarPath);
            }
            catch (Exception)
            {
            }
        }

        private async Task<string> GetGenderFromDatabase(int userId)
        {
            try
            {
                using var httpClient = new HttpClient();
                // GetStringAsync throws on a non-success status, which lands in the catch and
                // returns null.
                var response = await httpClient.GetStringAsync($"{ApiConfig.ApiUrl}/Users/{userId}");
                using var userData = JsonDocument.Parse(response);
                
                // Property names match case-sensitively, so "gender" is tried and then "Gender". A
                // JSON null value yields null; a non-string value makes GetString throw, which
                // also returns null.
                if (userData.RootElement.TryGetProperty("gender", out var genderElement))
                {
                    return genderElement.GetString();
                }
                else if (userData.RootElement.TryGetProperty("Gender", out var pascalCaseGenderElement))
                {
                    return pascalCaseGenderElement.GetString();
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
