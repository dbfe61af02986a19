using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace DrabeRel.App.Services;

/// <summary>Switches the color dictionary (first merged dictionary) and dresses the title bar like the theme. "System" follows the Windows app theme.</summary>
public static class ThemeManager
{
    private const int DwmUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>True when the active scheme is the dark one.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>Replaces the first merged dictionary with the chosen scheme and updates every open window.</summary>
    public static void Apply(string theme)
    {
        var dark = theme switch
        {
            "dark" => true,
            "light" => false,
            _ => SystemPrefersDark(),
        };
        IsDark = dark;

        var source = new Uri($"/DrabeRel;component/Themes/{(dark ? "Dark" : "Light")}.xaml", UriKind.Relative);
        // Index 0 must hold the color dictionary; replacing it updates DynamicResource references
        // everywhere.
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary { Source = source };

        foreach (Window window in Application.Current.Windows)
        {
            ApplyTitleBar(window);
        }
    }

    /// <summary>Asks DWM for the dark title bar when the scheme is dark.</summary>
    public static void ApplyTitleBar(Window window)
    {
        try
        {
            var handle = new WindowInteropHelper(window).EnsureHandle();
            var value = IsDark ? 1 : 0;
            // Attribute 20 takes an int flag: 1 for a dark title bar, 0 for a light one.
            DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref value, sizeof(int));
        }
        catch
        {
            // Native title bar missing or handle unavailable: the dark dictionary already provides the look.
        }
    }

    private static bool SystemPrefersDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Dark only when the value is the int 0; a missing key, a missing value or any other
            // type means light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch
        {
            // A registry error falls back to light.
            return false;
        }
    }
}
