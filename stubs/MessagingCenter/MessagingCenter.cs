// Stands in for MAUI's MessagingCenter (internal in Microsoft.Maui.Controls 10.0.100): messages by
// name and sender type, with an optional argument, delivered to the subscribers of that pair.
namespace Microsoft.Maui.Controls;

/// <summary>
/// Keeps every subscription in one shared list under a lock, holding each subscriber only weakly; a
/// send picks the live entries whose message, declared sender type and argument type all match,
/// copies them, and calls them outside the lock. Unlike MAUI's Subscribe, these overloads take no
/// source argument to filter by sender.
/// </summary>
public static class MessagingCenter
{
    private record Subscription(WeakReference Subscriber, string Message, Type Sender, Type? Arg, Action<object, object?> Callback);

    private static readonly List<Subscription> Subscriptions = [];

    public static void Send<TSender>(TSender sender, string message) where TSender : class =>
        Deliver(sender, message, typeof(TSender), null, null);

    public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class =>
        Deliver(sender, message, typeof(TSender), typeof(TArgs), args);

    public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback) where TSender : class =>
        Add(subscriber, message, typeof(TSender), null, (s, _) => callback((TSender)s));

    public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback) where TSender : class =>
        Add(subscriber, message, typeof(TSender), typeof(TArgs), (s, a) => callback((TSender)s, (TArgs)a!));

    public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class =>
        Remove(subscriber, message, typeof(TSender), null);

    public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class =>
        Remove(subscriber, message, typeof(TSender), typeof(TArgs));

    private static void Add(object subscriber, string message, Type sender, Type? arg, Action<object, object?> callback)
    {
        lock (Subscriptions)
            Subscriptions.Add(new Subscription(new WeakReference(subscriber), message, sender, arg, callback));
    }

    private static void Remove(object subscriber, string message, Type sender, Type? arg)
    {
        lock (Subscriptions)
            Subscriptions.RemoveAll(s => s.Message == message && s.Sender == sender && s.Arg == arg
                                         && (!s.Subscriber.IsAlive || ReferenceEquals(s.Subscriber.Target, subscriber)));
    }

    private static void Deliver(object sender, string message, Type senderType, Type? arg, object? args)
    {
        List<Subscription> targets;
        lock (Subscriptions)
            targets = Subscriptions.Where(s => s.Message == message && s.Arg == arg && s.Sender == senderType
                                               && s.Subscriber.IsAlive).ToList();
        foreach (var s in targets)
            s.Callback(sender, args);
    }
}
