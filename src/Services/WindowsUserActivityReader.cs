/*
 * Gives the two tick counts an idle check compares: the current system tick and the tick of the
 * last keyboard or mouse input. Both are unsigned 32-bit millisecond counts that wrap after about
 * 49.7 days.
 */
using System;
using System.Runtime.InteropServices;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Security.Services;

/// <summary>
/// 读取系统 tick 与最近一次键鼠输入 tick（无符号 32 位毫秒）。
/// </summary>
[Singleton]
public class WindowsUserActivityReader
{
    /// <summary>当前系统 tick（与 GetTickCount 相同）。</summary>
    public virtual uint GetCurrentTick() => unchecked((uint)Environment.TickCount);

    /// <summary>最近一次系统输入的 tick（GetLastInputInfo）；读取失败时按当前 tick 处理。</summary>
    public virtual uint GetLastInputTick()
    {
        // GetLastInputInfo needs the structure's size set before the call.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // On failure the current tick is returned, so the caller measures zero idle time.
        return GetLastInputInfo(ref info) ? info.Time : GetCurrentTick();
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }
}
