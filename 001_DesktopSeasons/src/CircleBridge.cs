/*
 * Reads a window handle and process id from relay-circle.json in the data folder and returns the
 * window's id and frame only if the handle belongs to that process, is visible, has the expected
 * process name and a near-square frame at least 100 wide; anything else, including any exception,
 * gives null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace DesktopSeasons;

public static class CircleBridge
{
    public static (long Id, System.Windows.Rect Rect)? Read()
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(SeasonsApp.Data, "relay-circle.json")));
            var process = document.RootElement.GetProperty("pid").GetInt32();
            var handleValue = document.RootElement.GetProperty("handle").GetInt64();
            var handle = new IntPtr(handleValue);
            Native.GetWindowThreadProcessId(handle, out var actual);
            if (process != actual || !Native.IsWindowVisible(handle) || Process.GetProcessById(process).ProcessName != "Relay") return null;
            var rect = Native.Frame(handle);
            return rect.Width >= 100 && Math.Abs(rect.Width - rect.Height) <= 5 ? (handleValue, rect) : null;
        }
        catch { return null; }
    }
}
