using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// IPreferences 的真值实现：全部偏好存在 数据目录 下的一个 preferences.json，重启后照读。
///
/// ★ 每次写都整份落盘（先写临时文件再换名），写到一半断电也不会留下半截 JSON。
/// 文件缺失或坏掉时从空白开始。
public sealed class 偏好文件 : IPreferences
{
    private readonly string _路径;
    private readonly object _门 = new();
    private readonly Dictionary<string, object?> _值;

    public 偏好文件(string 目录)
    {
        Directory.CreateDirectory(目录);
        _路径 = Path.Combine(目录, "preferences.json");
        var 读到 = File.Exists(_路径) ? JsonMap.Parse(File.ReadAllText(_路径)) : null;
        _值 = 读到 is null ? new(StringComparer.Ordinal) : new(读到, StringComparer.Ordinal);
    }

    public string? TryGetString(string key) => 取(key) as string;

    public void SetString(string key, string value) => 存(key, value);

    public bool? TryGetBool(string key) => 取(key) as bool?;

    public void SetBool(string key, bool value) => 存(key, value);

    public double? TryGetDouble(string key) => 取(key) as double?;

    public void SetDouble(string key, double value) => 存(key, value);

    public IReadOnlyDictionary<string, object?>? TryGetMap(string key) => 取(key) as IReadOnlyDictionary<string, object?>;

    /// <summary>
    /// The map is kept as it reads back after a restart, so numbers become doubles right away.
    /// </summary>
    public void SetMap(string key, IReadOnlyDictionary<string, object?> value) => 存(key, JsonMap.Parse(JsonMap.Serialize(value)));

    public void Remove(string key)
    {
        lock (_门)
        {
            if (_值.Remove(key)) 落盘();
        }
    }

    private object? 取(string key)
    {
        lock (_门) return _值.TryGetValue(key, out var v) ? v : null;
    }

    private void 存(string key, object? value)
    {
        lock (_门)
        {
            _值[key] = value;
            落盘();
        }
    }

    private void 落盘()
    {
        var 临时 = _路径 + ".tmp";
        File.WriteAllText(临时, JsonMap.Serialize(_值));
        File.Move(临时, _路径, overwrite: true);
    }
}
