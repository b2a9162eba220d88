/*
 * Builds one ResourceDictionary per variant and keeps the host Application pointing at the current
 * one. The constructor takes the source's variant, builds the first dictionary and subscribes to
 * Changed; AttachTo merges it into an Application. On a change, a fresh dictionary is built and
 * swapped into the same merged slot on the host's dispatcher. VariantChanged then fires so
 * subscribers that copied brushes out can reapply them. The lookup helpers read whichever
 * dictionary is current.
 */
namespace DradaVo.UI.Shell.Theme;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DradaVo.UI.Shell.Pure;

/// <summary>
/// 把系统的深浅色变体解析成一份合并字典：Gi.Color.* / Gi.Brush.* /
/// Gi.Size.* / Gi.Space.* / Gi.Radius.* / Gi.Stroke.* / Gi.Font.*。
///
/// 取值全部来自 <see cref="ThemePalette"/>。切变体是替换
/// Application 的合并字典；外部引用 DynamicResource 键名，换的是底下
/// 那份字典的内容，不是键本身。
/// </summary>
public sealed class ThemeManager : IDisposable
{
    public const string ColorPrefix = "Gi.Color.";
    public const string BrushPrefix = "Gi.Brush.";
    public const string SizePrefix = "Gi.Size.";
    public const string SpacePrefix = "Gi.Space.";
    public const string RadiusPrefix = "Gi.Radius.";
    public const string StrokePrefix = "Gi.Stroke.";
    public const string FontPrefix = "Gi.Font.";

    private readonly ISystemThemeSource _system;
    private ResourceDictionary _tokens;
    private Application? _host;
    private ThemeVariant _current;
    private bool _disposed;

    public ThemeVariant Current => _current;

    public event Action<ThemeVariant>? VariantChanged;

    public ThemeManager(ISystemThemeSource? system = null)
    {
        // With no source given, the live system setting is used; Dispose later disposes whichever
        // source is held, including one that was passed in.
        _system = system ?? new SystemThemeSource();
        _current = _system.Current;
        _tokens = Build(_current);
        _system.Changed += OnSystemThemeChanged;
    }

    /// <summary>挂进 Application 的合并字典；WPF 会据此解析视图里的 DynamicResource。</summary>
    public void AttachTo(Application app)
    {
        _host = app ?? throw new ArgumentNullException(nameof(app));
        // Contains keeps the same dictionary from being added twice when AttachTo is called again.
        if (!app.Resources.MergedDictionaries.Contains(_tokens))
        {
            app.Resources.MergedDictionaries.Add(_tokens);
        }
    }

    public ResourceDictionary Tokens => _tokens;

    // ---------- 切换 ----------

    private void OnSystemThemeChanged(ThemeVariant variant)
    {
        // Duplicate notifications stop here. _current is updated at once, before a marshalled
        // Apply runs, so Current already shows the new variant while the dictionary swap may still
        // be queued.
        if (variant == _current)
        {
            return;
        }

        _current = variant;
        // Before AttachTo the host is null, so the application's dispatcher is used; with neither,
        // Apply runs directly on the calling thread.
        var dispatcher = _host?.Dispatcher ?? Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => Apply(variant)));
            return;
        }

        Apply(variant);
    }

    /// <summary>换 Application 的合并字典：新字典构造好后替换引用。</summary>
    private void Apply(ThemeVariant variant)
    {
        var next = Build(variant);
        if (_host is not null)
        {
            // Replacing at the old index keeps the dictionary's place among the other merged
            // dictionaries, so lookup precedence is unchanged; if the old one is no longer there,
            // the new one is appended.
            var i = _host.Resources.MergedDictionaries.IndexOf(_tokens);
            if (i >= 0)
            {
                _host.Resources.MergedDictionaries[i] = next;
            }
            else
            {
                _host.Resources.MergedDictionaries.Add(next);
            }
        }

        _tokens = next;
        AppliedCount++;
        VariantChanged?.Invoke(variant);
    }

    /// <summary>切变体的次数；每次换引用 +1。</summary>
    public int AppliedCount { get; private set; }

    // ---------- 构造 ----------

    /// <summary>把一套变体构造成独立字典。冻结 Brush，交给合并字典共享。</summary>
    private static ResourceDictionary Build(ThemeVariant variant)
    {
        var dict = new ResourceDictionary();

        foreach (var kv in ThemePalette.Of(variant))
        {
            // Each palette entry K yields two keys: Gi.Color.K holds the Color and Gi.Brush.K
            // holds a frozen brush of it, which is read-only and can be shared across elements and
            // threads.
            var color = Color.FromArgb(kv.Value.A, kv.Value.R, kv.Value.G, kv.Value.B);
            dict[ColorPrefix + kv.Key] = color;
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            dict[BrushPrefix + kv.Key] = brush;
        }

        foreach (var kv in ThemePalette.Sizes)
        {
            dict[SizePrefix + kv.Key] = kv.Value;
        }

        foreach (var kv in ThemePalette.Spaces)
        {
            dict[SpacePrefix + kv.Key] = kv.Value;
        }

        foreach (var kv in ThemePalette.Radii)
        {
            dict[RadiusPrefix + kv.Key] = kv.Value;
            // Radii and strokes are stored twice: a radius entry K of 4 gives Gi.Radius.K = 4 and
            // Gi.Radius.K.Corner = CornerRadius(4); strokes likewise add a .Thickness form with
            // all four sides equal.
            dict[RadiusPrefix + kv.Key + ".Corner"] = new CornerRadius(kv.Value);
        }

        foreach (var kv in ThemePalette.Strokes)
        {
            dict[StrokePrefix + kv.Key] = kv.Value;
            dict[StrokePrefix + kv.Key + ".Thickness"] = new Thickness(kv.Value);
        }

        foreach (var kv in ThemePalette.Fonts)
        {
            dict[FontPrefix + kv.Key] = new FontFamily(kv.Value);
        }

        return dict;
    }

    // ---------- 读出口 ----------

    public Brush BrushOf(string token)
    {
        // A missing key reads back as null, so an unknown token gets a magenta brush instead of an
        // exception.
        if (_tokens[BrushPrefix + token] is Brush b)
        {
            return b;
        }

        var m = new SolidColorBrush(Color.FromRgb(255, 0, 255));
        m.Freeze();
        return m;
    }

    public Color ColorOf(string token)
    {
        return _tokens[ColorPrefix + token] is Color c ? c : Colors.Magenta;
    }

    public double SizeOf(string token)
    {
        // Only a boxed double matches; a missing token or another numeric type returns 13.
        return _tokens[SizePrefix + token] is double d ? d : 13;
    }

    public string DescribeBrush(string token)
    {
        return _tokens[BrushPrefix + token] is SolidColorBrush b ? b.Color.ToString() : "(查不到)";
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _system.Changed -= OnSystemThemeChanged;
        (_system as IDisposable)?.Dispose();
    }
}
