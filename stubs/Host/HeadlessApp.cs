// Stands in for the phone running the app (the platform's MauiApplication/Activity and its screen):
// starts MauiProgram's app headless on one UI thread, shows its window, gives what is shown handlers,
// sends Appearing as a platform does, answers dialogs, and lets a test or the Program see the screen
// and tap, type, go back and drive the web view.
using System.Collections;
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

#pragma warning disable CS0618 // ListView and its cells are obsolete, but the app uses them

namespace NortaVan.Host;

/// <summary>One dialog the app showed, and the answer it got.</summary>
public sealed class DialogRecord(string kind, string? title, string? message, IReadOnlyList<string> buttons)
{
    public string Kind { get; } = kind;
    public string? Title { get; } = title;
    public string? Message { get; } = message;
    public IReadOnlyList<string> Buttons { get; } = buttons;
    public string? Answer { get; internal set; }
    internal TaskCompletionSource<string> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public override string ToString() =>
        $"{Kind}: {Title} | " + (Kind == "sheet" ? "" : $"{Message} | ") + $"[{string.Join(", ", Buttons)}]";
}

/// <summary>Answers waiting for dialogs; a dialog with none waiting waits for the next Enqueue.</summary>
public sealed class AnswerQueue : IEnumerable<string>
{
    private readonly ConcurrentQueue<string> _queue = new();
    internal Action? Added;
    public int Count => _queue.Count;
    public void Enqueue(string answer)
    {
        _queue.Enqueue(answer);
        Added?.Invoke();
    }
    public bool TryDequeue(out string answer) => _queue.TryDequeue(out answer!);
    public void Clear() => _queue.Clear();
    public IEnumerator<string> GetEnumerator() => _queue.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class HeadlessApp : IDisposable
{
    private static readonly object StartLock = new();
    private static readonly FieldInfo HasAppearedField =
        typeof(Page).GetField("_hasAppeared", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly MethodInfo SendTappedMethod =
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private readonly List<DialogRecord> _pending = new();
    private readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> _items = new();
    private readonly ConditionalWeakTable<Page, object> _watched = new();
    private HostPlatformApplication? _platform;
    private Page? _shown;
    private bool _dirty;
    private bool _disposed;

    /// <summary>The running app, if any (one per process at a time).</summary>
    public static HeadlessApp? Current { get; private set; }

    /// <summary>Device commands for the Program beyond its own (e.g. "nfc", "scan", "steps"): verb → action(host, rest of line).
    /// Device stand-ins register here; the Program runs them on the UI thread.</summary>
    public static Dictionary<string, Action<HeadlessApp, string>> Commands { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string DataDir { get; }
    public UiThread Ui { get; }
    public MauiApp MauiApp { get; private set; } = null!;
    public IMauiContext MauiContext { get; private set; } = null!;
    public Application Application { get; private set; } = null!;
    public Window Window { get; private set; } = null!;

    // records
    public List<string> Log { get; } = new();
    public List<string> Launched { get; } = new();
    public AnswerQueue Answers { get; } = new();
    public List<DialogRecord> Dialogs { get; } = new();
    public List<string> Scripts { get; } = new();
    public List<TimeSpan> Vibrations { get; } = new();
    public List<string> Spoken { get; } = new();
    public string? ClipboardText { get; set; }
    public HostAccelerometer Accelerometer { get; } = new();
    /// <summary>The Preferences store (key → value; a shared name's keys are "name/key").</summary>
    public IDictionary<string, object> Preferences => PreferenceStore.Values;
    internal HostPreferences PreferenceStore { get; }

    /// <summary>The dialog on screen waiting for an answer, if any.</summary>
    public DialogRecord? PendingDialog { get { lock (_pending) return _pending.FirstOrDefault(); } }

    private HeadlessApp(string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        PreferenceStore = new HostPreferences(DataDir);
        Ui = new UiThread { Error = e => Print("error: " + e) };
        Answers.Added = () => Ui.Post(PumpAnswers);
    }

    /// <summary>Starts the app with its data (preferences, files) in <paramref name="dataDir"/>.</summary>
    public static HeadlessApp Start(string dataDir, Action<IDictionary<string, object>>? presetPreferences = null)
    {
        lock (StartLock)
        {
            Current?.Dispose();
            var host = new HeadlessApp(dataDir);
            if (presetPreferences != null)
            {
                presetPreferences(host.PreferenceStore.Values);
                host.PreferenceStore.Save();
            }
            DispatcherProvider.SetCurrent(new UiDispatcherProvider(host.Ui));
            Essentials.Install(host, host.Ui);
            Current = host;
            try { host.Ui.Invoke(host.Boot); }
            catch
            {
                host.Dispose();
                throw;
            }
            host.Ui.Idle = host.Sync;
            return host;
        }
    }

    private int Boot()
    {
        typeof(Routing).GetMethod("Clear", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, null);
        MauiApp = MauiProgram.CreateMauiApp();
        var services = new HostServices(MauiApp.Services, this, Ui);
        MauiContext = new MauiContext(services);
        _platform = new HostPlatformApplication(services);
        IPlatformApplication.Current = _platform;
        var app = MauiApp.Services.GetRequiredService<IApplication>();
        _platform.Application = app;
        Application = (Application)app;
        AttachElement(Application);
        Window = (Window)app.CreateWindow(null);
        AttachElement(Window);
        // a platform makes a page's handler as soon as the page is put on screen, before it appears
        Window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == Window.PageProperty.PropertyName && Window.Page != null) AttachTree(Window.Page);
        };
        Window.DescendantAdded += (_, e) =>
        {
            if (e.Element is Page p) AttachTree(p);
        };
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        Sync();
        return 0;
    }

    // ---------- what the platform does after each turn of the UI loop ----------

    /// <summary>Creates the Shell's current content, gives what is shown handlers, and prints the page when the
    /// shown page changes. (Appearing/Disappearing: MAUI's Window, Shell, ShellSection, NavigationPage and modal
    /// manager send them themselves once the window is Created and Activated, as the platform does.)</summary>
    private void Sync()
    {
        if (_disposed || Window == null) return;
        if (Window.Page is Shell shell && shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
        var page = FindCurrentPage();
        if (page != _shown || _dirty)
        {
            _dirty = false;
            if (Window.Page != null) Attach(Window.Page);
            for (Element? e = page; e is Page p; e = e.Parent)
                Attach(p);
            if (page != null) AttachTree(page);
        }
        if (page == _shown) return;
        _shown = page;
        if (page != null) Print(Describe(page));
    }

    private void AttachElement(Element element)
    {
        var handler = new HostElementHandler();
        handler.SetMauiContext(MauiContext);
        ((IElement)element).Handler = handler;
    }

    /// <summary>Gives a page or view (never a Shell item: its navigation would then wait for a platform) a handler.</summary>
    private void Attach(Element element)
    {
        if (element is not IView view || view.Handler != null) return;
        var handler = new HostViewHandler(this);
        handler.SetMauiContext(MauiContext);
        view.Handler = handler;
        if (element is Page page && _watched.TryAdd(page, page))
            page.DescendantAdded += (_, _) => _dirty = true;
    }

    /// <summary>A page and what it shows; a Shell only itself.</summary>
    private void AttachTree(Page page)
    {
        if (page is Shell) Attach(page);
        else foreach (var e in Visible(page)) Attach(e);
    }

    private static bool HasAppeared(Page page) => (bool)HasAppearedField.GetValue(page)!;

    private Page? FindCurrentPage()
    {
        if (Window == null) return null;
        Page? page = Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page;
        while (true)
        {
            var next = page switch
            {
                Shell s => s.CurrentPage,
                IPageContainer<Page> c => c.CurrentPage,
                _ => null,
            };
            if (next == null || next == page) return page;
            page = next;
        }
    }

    // ---------- the screen ----------

    /// <summary>What the user sees: the modal on top, else the Shell's (or navigation page's) current page, else the window's page.</summary>
    public Page? CurrentPage => Run(FindCurrentPage);

    /// <summary>The page shown: its type, title and visible texts, as the Program prints it.</summary>
    public string Screen() => Run(() => FindCurrentPage() is { } p ? Describe(p) : "page: (none)");

    private string Describe(Page page)
    {
        var lines = new List<string> { $"page: {page.GetType().Name}" + (string.IsNullOrEmpty(page.Title) ? "" : $" \"{page.Title}\"") };
        foreach (var e in Visible(page))
        {
            var text = e switch
            {
                Button b => $"[{b.Text}]" + (b.IsEnabled ? "" : " (disabled)"),
                Label l => OwnText(l),
                InputView i => $"<{NameOf(i) ?? i.Placeholder ?? i.GetType().Name}: {(string.IsNullOrEmpty(i.Text) ? "(" + i.Placeholder + ")" : i.Text)}>",
                Picker p => $"<{NameOf(p) ?? "Picker"}: {p.SelectedItem ?? "(" + p.Title + ")"}>",
                RadioButton r => (r.IsChecked ? "(o) " : "( ) ") + r.Content,
                WebView { Source: HtmlWebViewSource h } => "<web:" + WebText(h.Html) + ">",
                WebView w => $"<web: {(w.Source as UrlWebViewSource)?.Url ?? w.Source?.GetType().Name}>",
                ZXing.Net.Maui.Controls.BarcodeGeneratorView g => $"<qr: {g.Value}>",
                ActivityIndicator { IsRunning: true } => "(loading)",
                ImageButton ib when NameOf(ib) != null => $"[{NameOf(ib)}]",
                TextCell c => c.Text + (string.IsNullOrEmpty(c.Detail) ? "" : " — " + c.Detail),
                _ => null,
            };
            if (string.IsNullOrWhiteSpace(text)) continue;
            var tappable = e is Label && Tappable(e, page) != null;
            lines.Add((tappable ? "  * " : "  ") + (e is WebView ? text : text.Replace("\n", " ")).Trim());
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>What a person sees of an HTML page: its text by blocks, without scripts and styles; a picture or
    /// video by its address, a drawn picture by its colours.</summary>
    private static string WebText(string? html)
    {
        const RegexOptions all = RegexOptions.Singleline | RegexOptions.IgnoreCase;
        const string tag = @"(?:[^>""']|""[^""]*""|'[^']*')*>"; // the rest of a tag, its quoted values whole
        static string Src(Match m, string kind) => string.Concat(Regex.Matches(m.Value, @"\bsrc\s*=\s*['""]([^'""]*)['""]")
            .Select(s => $" [{kind}: {WebUtility.HtmlDecode(s.Groups[1].Value)}] "));
        html = Regex.Replace(html ?? "", @"<(script|style|head)\b.*?</\1>", " ", all);
        html = Regex.Replace(html, @"<svg\b.*?</svg>", m => "[picture: " + string.Join(" ", Regex.Matches(m.Value, @"fill=""(#\w+)""")
            .Select(f => f.Groups[1].Value).Distinct()) + "]", all);
        html = Regex.Replace(html, @"<video\b.*?</video>", m => Src(m, "video"), all); // its fallback text is not shown
        html = Regex.Replace(html, @"<img\b" + tag, m => Src(m, "image"), all);
        html = Regex.Replace(html, @"<(br|/p|/div|/h\d|/li|/tr|/blockquote)\b[^>]*>", "\n", all);
        var text = WebUtility.HtmlDecode(Regex.Replace(html, "<" + tag, ""));
        return string.Concat(text.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim())
            .Where(l => l.Length > 0).Select(l => Environment.NewLine + "    " + l));
    }

    private static string? NameOf(Element e) =>
        !string.IsNullOrEmpty(e.StyleId) ? e.StyleId : e is VisualElement { AutomationId: { Length: > 0 } id } ? id : null;

    private static string? OwnText(Element e) => e switch
    {
        Label l => l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text,
        Button b => b.Text,
        RadioButton r => r.Content?.ToString(),
        TextCell c => c.Text,
        _ => null,
    };

    /// <summary>The visible elements under <paramref name="root"/>, in order; an items view shows its items.</summary>
    private IEnumerable<Element> Visible(Element root)
    {
        if (root is VisualElement { IsVisible: false }) yield break;
        yield return root;
        foreach (var child in Children(root))
            foreach (var e in Visible(child))
                yield return e;
    }

    private IEnumerable<Element> Children(Element e)
    {
        switch (e)
        {
            case ListView lv:
                foreach (var cell in ((ITemplatedItemsView<Cell>)lv).TemplatedItems.Cast<Cell>())
                    yield return cell is ViewCell { View: { } v } ? v : cell;
                yield break;
            case ItemsView iv when iv.ItemTemplate != null:
                foreach (var v in Items(iv)) yield return v;
                if (iv.ItemsSource?.Cast<object>().Any() != true && iv.EmptyView is View empty) yield return empty;
                yield break;
            case IVisualTreeElement vt:
                foreach (var c in vt.GetVisualChildren().OfType<Element>()) yield return c;
                yield break;
        }
    }

    /// <summary>Makes the views a phone's items view would show for its items (template content, bound to the item).</summary>
    private List<View> Items(ItemsView iv)
    {
        var cache = _items.GetOrCreateValue(iv);
        var shown = new List<View>();
        var seen = new HashSet<object>();
        foreach (var item in iv.ItemsSource?.Cast<object>() ?? [])
        {
            if (item == null || !seen.Add(item)) continue;
            if (!cache.TryGetValue(item, out var view))
            {
                var template = iv.ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(item, iv) : iv.ItemTemplate;
                if (template.CreateContent() is not View created) continue;
                created.BindingContext = item;
                iv.AddLogicalChild(created);
                cache[item] = view = created;
            }
            shown.Add(view);
        }
        foreach (var gone in cache.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            iv.RemoveLogicalChild(cache[gone]);
            cache.Remove(gone);
        }
        return shown;
    }

    private static Element? Tappable(Element e, Page page)
    {
        for (Element? x = e; x != null && x != page.Parent; x = x.Parent)
        {
            if (x is Button or ImageButton or RadioButton) return x;
            if (x is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) return x;
            if (x.Parent is SelectableItemsView { SelectionMode: not SelectionMode.None }) return x; // an item: tapping selects it
            if (x is Cell { Parent: ListView }) return x; // a list row: tapping it taps the row
        }
        // a caption beside a tappable picture (a menu tile): tapping the caption taps the picture
        return e is Label { Parent: Layout tile }
            ? tile.OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            : null;
    }

    // ---------- the user ----------

    /// <summary>Taps the button or tappable element showing <paramref name="text"/> (or a Label in it), or named so
    /// (x:Name, StyleId, AutomationId); failing those, the first whose text contains it. "TEXT#N" takes the N-th of
    /// those, in the order printed. Throws if there is none.</summary>
    public void Tap(string text) => Run(() =>
    {
        var page = FindCurrentPage() ?? throw new InvalidOperationException("tap: no page shown");
        var shown = Visible(page).ToList();
        var nth = Regex.Match(text, @"^(.+)#(\d+)$");
        var (label, skip) = nth.Success ? (nth.Groups[1].Value, int.Parse(nth.Groups[2].Value) - 1) : (text, 0);
        var target = Find(shown, e => Same(OwnText(e), label, StringComparison.Ordinal), page, skip)
            ?? Find(shown, e => Same(OwnText(e), label, StringComparison.OrdinalIgnoreCase), page, skip)
            ?? Find(shown, e => NameOf(e) == text, page)
            ?? (page.FindByName(text) is Element named && shown.Contains(named) ? Tappable(named, page) : null)
            ?? Find(shown, e => OwnText(e)?.Contains(label.Trim(), StringComparison.OrdinalIgnoreCase) == true, page, skip)
            ?? throw new InvalidOperationException($"tap: nothing tappable shows or is named '{text}'\n{Describe(page)}");
        Print("tap: " + text);
        if (target is VisualElement { IsEnabled: false })
        {
            Print($"tap: '{text}' is disabled");
            return;
        }
        switch (target)
        {
            case IButton b:
                b.Pressed();
                b.Released();
                b.Clicked();
                break;
            case RadioButton r:
                r.IsChecked = true;
                break;
            case Cell { Parent: ListView list } row:
                list.NotifyRowTapped(((ITemplatedItemsView<Cell>)list).TemplatedItems.IndexOf(row), row);
                break;
            case View { Parent: SelectableItemsView items } item when !item.GestureRecognizers.Any():
                if (items.SelectionMode == SelectionMode.Single) items.SelectedItem = item.BindingContext;
                else items.SelectedItems.Add(item.BindingContext);
                break;
            case View v:
                foreach (var g in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    SendTappedMethod.Invoke(g, [v, null]);
                break;
        }
    });

    private static Element? Find(List<Element> shown, Func<Element, bool> match, Page page, int skip = 0) =>
        shown.Where(match).Select(e => Tappable(e, page)).OfType<Element>().Distinct().Skip(skip).FirstOrDefault();

    private static bool Same(string? a, string b, StringComparison c) => a != null && string.Equals(a.Trim(), b.Trim(), c);

    /// <summary>Types <paramref name="text"/> into the Entry/Editor named <paramref name="name"/> (x:Name, StyleId,
    /// AutomationId) or showing that placeholder.</summary>
    public void Type(string name, string text) => Run(() =>
    {
        var page = FindCurrentPage() ?? throw new InvalidOperationException("type: no page shown");
        var shown = Visible(page).OfType<InputView>().ToList();
        var input = shown.FirstOrDefault(i => NameOf(i) == name)
            ?? (page.FindByName(name) as InputView is { } n && shown.Contains(n) ? n : null)
            ?? shown.FirstOrDefault(i => Same(i.Placeholder, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"type: no entry named '{name}'\n{Describe(page)}");
        Print($"type: {name} = {text}");
        input.Text = text;
    });

    /// <summary>The picker named <paramref name="name"/> takes the item showing <paramref name="item"/>: its selection
    /// changes and its event fires, as a phone's does.</summary>
    public void Pick(string name, string item) => Run(() =>
    {
        var page = FindCurrentPage() ?? throw new InvalidOperationException("pick: no page shown");
        var picker = Visible(page).OfType<Picker>().FirstOrDefault(p => NameOf(p) == name)
            ?? throw new InvalidOperationException($"pick: no picker named '{name}'\n{Describe(page)}");
        var index = picker.Items.ToList().FindIndex(i => Same(i, item, StringComparison.OrdinalIgnoreCase));
        if (index < 0) throw new InvalidOperationException($"pick: {name} has no '{item}' ({string.Join(", ", picker.Items)})");
        Print($"pick: {name} = {item}");
        picker.SelectedIndex = index;
    });

    /// <summary>The phone's back button: the top modal page is popped, else the page (or Shell) handles it.</summary>
    public Task Back() => RunAsync(async () =>
    {
        Print("back");
        var modal = Window.Navigation.ModalStack.LastOrDefault();
        if (modal != null)
        {
            if (!modal.SendBackButtonPressed()) await Window.Navigation.PopModalAsync();
        }
        else if (Window.Page?.SendBackButtonPressed() != true)
            Print("back: nothing to go back to (a phone would leave the app)");
    });

    /// <summary>The web view on the page shown navigates to <paramref name="url"/>, as its page's script would.</summary>
    public void Web(string url) => Run(() =>
    {
        var page = FindCurrentPage() ?? throw new InvalidOperationException("web: no page shown");
        IWebView web = Visible(page).OfType<WebView>().FirstOrDefault()
            ?? throw new InvalidOperationException("web: no web view on " + page.GetType().Name);
        Print("web: " + url);
        if (!web.Navigating(WebNavigationEvent.NewPage, url))
            web.Navigated(WebNavigationEvent.NewPage, url, WebNavigationResult.Success);
    });

    // ---------- the UI thread ----------

    public T Run<T>(Func<T> func) => Ui.Invoke(func);
    public void Run(Action action) => Ui.Invoke(() => { action(); return 0; });
    public Task RunAsync(Func<Task> func) => Ui.InvokeAsync(async () => { await func(); return 0; });
    public Task<T> RunAsync<T>(Func<Task<T>> func) => Ui.InvokeAsync(func);

    /// <summary>Polls <paramref name="condition"/> on the UI thread until it holds or the time is up.</summary>
    public bool WaitFor(Func<bool> condition, TimeSpan timeout)
    {
        if (Ui.IsCurrent) throw new InvalidOperationException("WaitFor would block the UI thread");
        var end = DateTime.UtcNow + timeout;
        while (true)
        {
            if (Run(condition)) return true;
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(20);
        }
    }

    /// <summary>Waits until a <typeparamref name="T"/> is the page shown; throws TimeoutException with the screen if not.</summary>
    public async Task<T> WaitForPage<T>(TimeSpan timeout) where T : Page
    {
        var end = DateTime.UtcNow + timeout;
        while (true)
        {
            if (Run(() => FindCurrentPage() is T p && HasAppeared(p) ? p : null) is { } page) return page;
            if (DateTime.UtcNow > end) throw new TimeoutException($"no {typeof(T).Name} shown\n{Screen()}");
            await Task.Delay(20);
        }
    }

    /// <summary>Waits (at most <paramref name="max"/>) until the UI thread has had nothing to do for a short while.</summary>
    public void Settle(TimeSpan? max = null)
    {
        var end = DateTime.UtcNow + (max ?? TimeSpan.FromSeconds(2));
        var quiet = 0;
        while (quiet < 10 && DateTime.UtcNow < end)
        {
            Thread.Sleep(10);
            quiet = Ui.IsIdle ? quiet + 1 : 0;
        }
    }

    // ---------- dialogs ----------

    internal async Task<bool> Dialogs_Alert(Page page, AlertArguments a)
    {
        var buttons = a.Accept == null ? [a.Cancel] : new List<string> { a.Accept, a.Cancel };
        var answer = (await Ask(new DialogRecord("alert", a.Title, a.Message, buttons))).Trim();
        return a.Accept != null && (answer.Equals(a.Accept.Trim(), StringComparison.OrdinalIgnoreCase) || answer.Equals("yes", StringComparison.OrdinalIgnoreCase));
    }

    internal async Task<string> Dialogs_Sheet(Page page, ActionSheetArguments a)
    {
        var buttons = (a.Buttons ?? []).Append(a.Destruction).Append(a.Cancel).OfType<string>().ToList();
        var answer = (await Ask(new DialogRecord("sheet", a.Title, null, buttons))).Trim();
        return buttons.FirstOrDefault(b => b.Trim().Equals(answer, StringComparison.OrdinalIgnoreCase)) ?? answer;
    }

    /// <summary>A prompt's answer is the text typed; answering with the Cancel button's text cancels (null).</summary>
    internal async Task<string> Dialogs_Prompt(Page page, PromptArguments a)
    {
        var answer = await Ask(new DialogRecord("prompt", a.Title, a.Message, [a.Accept, a.Cancel]));
        return answer == a.Cancel ? null! : answer;
    }

    private Task<string> Ask(DialogRecord dialog)
    {
        Sync(); // the page under the dialog is printed first
        Record(Dialogs, dialog);
        Print(dialog.ToString());
        lock (_pending) _pending.Add(dialog);
        PumpAnswers();
        return dialog.Result.Task;
    }

    private void PumpAnswers()
    {
        while (true)
        {
            DialogRecord? dialog;
            lock (_pending)
            {
                dialog = _pending.FirstOrDefault();
                if (dialog == null || !Answers.TryDequeue(out var answer)) return;
                _pending.RemoveAt(0);
                dialog.Answer = answer;
            }
            Print("answer: " + dialog.Answer);
            dialog.Result.TrySetResult(dialog.Answer!);
        }
    }

    // ---------- records ----------

    /// <summary>Prints a line and keeps it in <see cref="Log"/>.</summary>
    public void Print(string line)
    {
        Record(Log, line);
        Console.WriteLine(line);
    }

    internal void Record<T>(List<T> list, T item)
    {
        lock (list) list.Add(item);
    }

    public void Dispose()
    {
        if (_disposed) return;
        try
        {
            Ui.Invoke(() =>
            {
                try { if (Window != null) ((IWindow)Window).Destroying(); }
                catch (Exception e) { Print("error: closing the window: " + e.Message); }
                _disposed = true;
                return 0;
            });
        }
        catch (Exception) { /* the UI thread is gone already */ }
        _disposed = true;
        lock (_pending)
            foreach (var d in _pending) d.Result.TrySetCanceled();
        Ui.Dispose();
        PreferenceStore.Save();
        if (IPlatformApplication.Current == _platform) IPlatformApplication.Current = null;
        if (Application.Current == Application) Application.Current = null;
        MauiApp?.Dispose();
        lock (StartLock)
            if (Current == this) Current = null;
    }
}
