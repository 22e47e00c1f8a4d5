/*
 * Keeps a most-recent-first list of file paths, capped at a capacity clamped to 0–30, and stores
 * it as a JSON string array in recent.json under the settings directory. Load drops paths that no
 * longer exist and trims to capacity. Changes stay in memory until Save, and both Load and Save
 * swallow every exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GNote.App;

public sealed class RecentFileList
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = false };
    private readonly List<string> _items = new List<string>();

    public RecentFileList(int capacity)
    {
        // For example, 50 becomes 30 and -1 becomes 0, and a capacity of 0 makes Add do nothing.
        Capacity = System.Math.Clamp(capacity, 0, 30);
    }

    public int Capacity { get; private set; }

    public IReadOnlyList<string> Items => _items;

    private static string FilePath => Path.Combine(AppSettings.SettingsDirectory, "recent.json");

    public static RecentFileList Load(int capacity)
    {
        var list = new RecentFileList(capacity);
        try
        {
            if (!File.Exists(FilePath)) return list;
            var items = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath), Options);
            if (items != null)
            {
                foreach (var item in items.Where(File.Exists))
                    list._items.Add(item);
                list.Trim();
            }
        }
        catch (Exception)
        {
        }

        return list;
    }

    public void SetCapacity(int capacity)
    {
        Capacity = System.Math.Clamp(capacity, 0, 30);
        // Shrinking drops the oldest entries at once; growing brings none back.
        Trim();
    }

    public void Add(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Capacity == 0) return;
        // The match ignores case, so "C:\a.txt" and "c:\A.TXT" leave one entry, the newest
        // spelling, at index 0.
        _items.RemoveAll(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase));
        _items.Insert(0, path);
        Trim();
    }

    public void Remove(string path)
    {
        _items.RemoveAll(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase));
    }

    public void Clear() => _items.Clear();

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppSettings.SettingsDirectory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_items, Options));
        }
        catch (Exception)
        {
        }
    }

    private void Trim()
    {
        // Removing from the end discards the oldest entries first.
        while (_items.Count > Capacity)
            _items.RemoveAt(_items.Count - 1);
    }
}
