// Stands in for MAUI's platform handlers and the platform application (MauiApplication): handlers with
// object platform views and (almost) empty mappers, so that elements are "platform enabled" and find
// their MauiContext; the MauiContext's services wrap the app's and add what the platform adds (dialog
// delegates, a UI-thread dispatcher and animation ticker).
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace NortaVan.Host;

/// <summary>Handler for the Application and the Window: nothing mapped.</summary>
internal sealed class HostElementHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement, IElementHandler>())
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>Handler for every page and view shown. Maps only what a headless phone must answer:
/// a WebView's source (it "loads": Navigated), its scripts (recorded, result null) and scroll requests.</summary>
internal sealed class HostViewHandler(HeadlessApp host) : ViewHandler<IView, object>(Mapper, Commands)
{
    private readonly HeadlessApp _host = host;

    private static readonly PropertyMapper<IView, HostViewHandler> Mapper = new()
    {
        [nameof(IWebView.Source)] = MapSource,
    };

    private static readonly CommandMapper<IView, HostViewHandler> Commands = new()
    {
        [nameof(IScrollView.RequestScrollTo)] = MapScrollTo,
        ["EvaluateJavaScriptAsync"] = MapEvaluateJavaScript,
        ["Eval"] = MapEvaluateJavaScript,
    };

    protected override object CreatePlatformView() => new();

    private static void MapSource(HostViewHandler h, IView view)
    {
        if (view is not IWebView web || web.Source == null) return;
        var url = web.Source switch
        {
            UrlWebViewSource u => u.Url,
            _ => "about:blank",
        };
        // the page loads after this turn of the loop, as a browser engine would report it
        h._host.Ui.Post(() => web.Navigated(WebNavigationEvent.NewPage, url, WebNavigationResult.Success));
    }

    private static void MapScrollTo(HostViewHandler h, IView view, object? arg)
    {
        if (view is not IScrollView scroll || arg is not ScrollToRequest r) return;
        scroll.HorizontalOffset = r.HorizontalOffset;
        scroll.VerticalOffset = r.VerticalOffset;
        scroll.ScrollFinished();
    }

    private static void MapEvaluateJavaScript(HostViewHandler h, IView view, object? arg)
    {
        var script = arg switch
        {
            EvaluateJavaScriptAsyncRequest r => r.Script,
            string s => s,
            _ => null,
        };
        if (script != null) h._host.Record(h._host.Scripts, script);
        (arg as EvaluateJavaScriptAsyncRequest)?.TrySetResult(null!);
    }
}

/// <summary>The services handlers see: the app's own, plus the platform's dialog delegates, dispatcher and animations.</summary>
internal sealed class HostServices : IKeyedServiceProvider
{
    private readonly IServiceProvider _app;
    private readonly Dictionary<Type, object> _services = new();
    private readonly Dictionary<(Type, object?), object> _keyed = new();

    public HostServices(IServiceProvider app, HeadlessApp host, UiThread ui)
    {
        _app = app;
        var animations = new AnimationManager(new UiTicker(ui));
        _services[typeof(IDispatcher)] = ui.Dispatcher;
        _services[typeof(ITicker)] = animations.Ticker;
        _services[typeof(IAnimationManager)] = animations;
        _keyed[(typeof(IDispatcher), typeof(IApplication))] = ui.Dispatcher;
        _keyed[(typeof(Func<Page, AlertArguments, Task<bool>>), "Microsoft.Maui.Controls.DisplayAlert")] =
            (Func<Page, AlertArguments, Task<bool>>)host.Dialogs_Alert;
        _keyed[(typeof(Func<Page, ActionSheetArguments, Task<string>>), "Microsoft.Maui.Controls.DisplayActionSheet")] =
            (Func<Page, ActionSheetArguments, Task<string>>)host.Dialogs_Sheet;
        _keyed[(typeof(Func<Page, PromptArguments, Task<string>>), "Microsoft.Maui.Controls.DisplayPrompt")] =
            (Func<Page, PromptArguments, Task<string>>)host.Dialogs_Prompt;
    }

    public object? GetService(Type serviceType) =>
        _services.TryGetValue(serviceType, out var s) ? s : _app.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        _keyed.TryGetValue((serviceType, serviceKey), out var s) ? s
        : (_app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey)
        ?? throw new InvalidOperationException($"no keyed service {serviceType} '{serviceKey}'");
}

/// <summary>IPlatformApplication.Current: the app's services and its Application.</summary>
internal sealed class HostPlatformApplication(IServiceProvider services) : IPlatformApplication
{
    public IServiceProvider Services => services;
    public IApplication Application { get; set; } = null!;
}
