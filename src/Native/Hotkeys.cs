using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
namespace SnapTray.Native;
/// <summary>
/// Global hotkeys registered on one window. Keys are written "Ctrl+Alt+A": any of Ctrl, Alt, Shift
/// and Win, then one key.
/// </summary>
public sealed class Hotkeys : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);
    private const int WmHotkey = 0x0312;
    private const uint NoRepeat = 0x4000;
    private readonly IntPtr window;
    private readonly HwndSource? source;
    private readonly Dictionary<int, Action> actions = [];
    private int nextId;
    public Hotkeys(IntPtr windowHandle)
    {
        window = windowHandle;
        source = HwndSource.FromHwnd(windowHandle);
        source?.AddHook(Hook);
    }

    /// <summary>
    /// Replaces every earlier registration. Empty keys are skipped; the labels whose key cannot be
    /// read or is taken by another program are returned.
    /// </summary>
    public List<string> Apply(Dictionary<string, (string Key, Action Action)> bindings)
    {
        Clear();
        var failed = new List<string>();
        foreach (var (label, binding) in bindings)
        {
            if (string.IsNullOrWhiteSpace(binding.Key)) continue;
            if (!TryParse(binding.Key, out var modifiers, out var key) || !RegisterHotKey(window, ++nextId, modifiers | NoRepeat, key)) { failed.Add(label); continue; }
            actions[nextId] = binding.Action;
        }
        return failed;
    }

    internal static bool TryParse(string text, out uint modifiers, out uint key)
    {
        modifiers = 0; key = 0;
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": modifiers |= 2; break;
                case "alt": modifiers |= 1; break;
                case "shift": modifiers |= 4; break;
                case "win": modifiers |= 8; break;
                default:
                    // A lone digit is the number row key; any other number is not a key name.
                    var name = part.Length == 1 && char.IsDigit(part[0]) ? "D" + part : part;
                    if (key != 0 || name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse<Key>(name, true, out var parsed)) return false;
                    key = (uint)KeyInterop.VirtualKeyFromKey(parsed);
                    if (key == 0) return false;
                    break;
            }
        }
        return key != 0;
    }

    /// <summary>The text TryParse reads back, as the settings window records it.</summary>
    internal static string Format(ModifierKeys modifiers, Key key)
    {
        var name = key is >= Key.D0 and <= Key.D9 ? ((int)(key - Key.D0)).ToString() : key.ToString();
        return (modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "") + (modifiers.HasFlag(ModifierKeys.Alt) ? "Alt+" : "") +
            (modifiers.HasFlag(ModifierKeys.Shift) ? "Shift+" : "") + (modifiers.HasFlag(ModifierKeys.Windows) ? "Win+" : "") + name;
    }

    private IntPtr Hook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == WmHotkey && actions.TryGetValue(wParam.ToInt32(), out var action)) { handled = true; action(); }
        return IntPtr.Zero;
    }

    private void Clear()
    {
        foreach (var id in actions.Keys) UnregisterHotKey(window, id);
        actions.Clear();
    }

    public void Dispose() { Clear(); source?.RemoveHook(Hook); }
}
