using System.Windows.Controls;

namespace AiTrader.Services.Navigation;

/// <summary>
/// Maps a navigation key to the page shown for it. Each page is built once, on its first visit,
/// and then reused, so a page keeps its state when the user comes back to it. Registering a key
/// again replaces its factory and drops the page built by the old one. A key with no registration
/// gets the fallback page (a "coming soon" placeholder).
/// </summary>
public sealed class PageRegistry
{
    private readonly Func<string, UserControl> _fallback;
    private readonly Dictionary<string, Func<UserControl>> _factories = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UserControl> _pages = new(StringComparer.Ordinal);

    public PageRegistry(Func<string, UserControl> fallback) => _fallback = fallback;

    public void Register(string key, Func<UserControl> factory)
    {
        _factories[key] = factory;
        _pages.Remove(key);
    }

    public UserControl? Resolve(string key)
    {
        if (_pages.TryGetValue(key, out var page)) return page;
        if (!_factories.TryGetValue(key, out var factory)) return _fallback(key);
        return _pages[key] = factory();
    }
}
