using System.Runtime.InteropServices;
using PcLink.Desktop.Ui;

namespace PcLink.Desktop;

/// <summary>Windows だけにある見た目の呼び出し。 その DLL がない所（Mono）では何もしない。</summary>
internal static class NativeMethods
{
    private const int DwmUseImmersiveDarkMode = 20;
    private const uint FlashAll = 3;
    private const uint FlashTimerNoForeground = 12;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hwnd, string? appName, string? idList);

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Hwnd;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    /// <summary>タイトルバーを今の配色（ダーク／ライト）にそろえる。</summary>
    public static void ApplyTitleBar(Form form)
    {
        if (!form.IsHandleCreated) return;
        int dark = Theme.IsDark ? 1 : 0;
        Try(() => DwmSetWindowAttribute(form.Handle, DwmUseImmersiveDarkMode, ref dark, sizeof(int)));
    }

    /// <summary>スクロールバーを今の配色にそろえる。</summary>
    public static void ApplyScrollBars(Control control)
    {
        if (!control.IsHandleCreated) return;
        Try(() => SetWindowTheme(control.Handle, Theme.IsDark ? "DarkMode_Explorer" : "Explorer", null));
    }

    /// <summary>前に出ていないウィンドウのタスクバーを、 前に出るまで点滅させる。</summary>
    public static void Flash(Form form)
    {
        if (!form.IsHandleCreated) return;
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Hwnd = form.Handle,
            Flags = FlashAll | FlashTimerNoForeground,
        };
        Try(() => FlashWindowEx(ref info));
    }

    private static void Try(Action call)
    {
        try { call(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
