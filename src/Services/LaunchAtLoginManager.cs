/*
 * Turns launch at login on or off for the current user through a value named after the app under
 * the per-user Run registry key. Every registry error is caught and logged, so callers see no
 * exceptions, and a failed read reports disabled.
 */
using System;
using Microsoft.Win32;
using Serilog;

namespace SelriLio.Services;

public static class LaunchAtLoginManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "SelriLio";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
                return key?.GetValue(AppName) != null;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to read launch-at-login registry key");
                return false;
            }
        }
    }

    public static void SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            // Without an existing Run key, nothing is written and nothing is logged.
            if (key == null)
                return;

            if (enabled)
            {
                var path = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(path))
                {
                    // The path is quoted so spaces in it survive, and --minimized is passed to the
                    // launched process.
                    key.SetValue(AppName, $"\"{path}\" --minimized");
                    Log.Information("Launch at login enabled: {Path}", path);
                }
            }
            else
            {
                key.DeleteValue(AppName, false);
                Log.Information("Launch at login disabled");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to set launch-at-login registry key");
        }
    }
}
