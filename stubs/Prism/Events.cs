// Stand-in for Prism.Events (not served): an event aggregator with publish/subscribe events.
namespace Prism.Events;

/// <summary>事件基类。</summary>
public abstract class EventBase
{
}

/// <summary>按类型取得共享事件实例。</summary>
public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
}

public sealed class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, EventBase> _events = new();

    public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEvent), out var existing))
                _events[typeof(TEvent)] = existing = new TEvent();
            return (TEvent)existing;
        }
    }
}

/// <summary>带负载的发布/订阅事件；释放订阅令牌即退订。</summary>
public class PubSubEvent<TPayload> : EventBase
{
    private readonly List<Action<TPayload>> _subscribers = new();

    public IDisposable Subscribe(Action<TPayload> action)
    {
        lock (_subscribers) _subscribers.Add(action);
        // This stub holds a strong reference to each subscriber until the token is disposed,
        // whereas Prism's Subscribe(action) keeps only a weak reference by default.
        return new Subscription(() => { lock (_subscribers) _subscribers.Remove(action); });
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] snapshot;
        lock (_subscribers) snapshot = _subscribers.ToArray();
        foreach (var action in snapshot)
            action(payload);
    }

    private sealed class Subscription(Action unsubscribe) : IDisposable
    {
        public void Dispose() => unsubscribe();
    }
}
