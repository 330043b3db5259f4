/*
 * Stores each setting as a named value under one per-user registry key, opened once when the class
 * is first used. Booleans and integers are stored as DWORDs, and times as QWORD tick counts. A
 * missing value, or one of another type, reads as its default. If the key can't be opened, every
 * getter returns its default and every setter does nothing.
 */
using System;
using Microsoft.Win32;

namespace Pineapple;

/// App settings, persisted in the current user's registry.
public static class Settings
{
    /// <summary>
    /// CreateSubKey opens the key, or creates it if absent. Any failure leaves this null.
    /// </summary>
    private static readonly RegistryKey? Key = OpenKey();

    public static bool StayAwakeEnabled
    {
        get => GetBool("StayAwakeEnabled", defaultValue: true);
        set => SetBool("StayAwakeEnabled", value);
    }

    public static bool AutoOffEnabled
    {
        // The stored name differs from the property name: AutoOffEnabled is kept under
        // AutoDeactivateEnabled.
        get => GetBool("AutoDeactivateEnabled", false);
        set => SetBool("AutoDeactivateEnabled", value);
    }

    public static TimeSpan AutoOffTime
    {
        get => GetTime("AutoDeactivateTime");
        set => SetTime("AutoDeactivateTime", value);
    }

    public static bool KeyPressEnabled
    {
        get => GetBool("KeyPressEnabled", defaultValue: true);
        set => SetBool("KeyPressEnabled", value);
    }

    public static int KeyPressWorkload
    {
        // Reads as 70 when nothing is stored.
        get => GetInt("KeyPressWorkload", defaultValue: 70);
        set => SetInt("KeyPressWorkload", value);
    }

    public static TimeSpan KeyPressFrom
    {
        get => GetTime("KeyPressTimeFrom");
        set => SetTime("KeyPressTimeFrom", value);
    }

    public static TimeSpan KeyPressTo
    {
        get => GetTime("KeyPressTimeTo");
        set => SetTime("KeyPressTimeTo", value);
    }

    public static bool AutoUpdateCheck
    {
        get => GetBool("AutoUpdateCheck", defaultValue: true);
        set => SetBool("AutoUpdateCheck", value);
    }

    private static RegistryKey? OpenKey()
    {
        try
        {
            return Registry.CurrentUser.CreateSubKey(@"Software\Pineapple");
        }
        catch
        {
            return null;
        }
    }

    private static bool GetBool(string name, bool defaultValue) =>
        Key?.GetValue(name) is int value ? value != 0 : defaultValue;

    private static void SetBool(string name, bool value) =>
        Key?.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);

    private static int GetInt(string name, int defaultValue) =>
        Key?.GetValue(name) is int value ? value : defaultValue;

    private static void SetInt(string name, int value) =>
        Key?.SetValue(name, value, RegistryValueKind.DWord);

    private static TimeSpan GetTime(string name) =>
        Key?.GetValue(name) is long ticks ? TimeSpan.FromTicks(ticks) : TimeSpan.Zero;

    private static void SetTime(string name, TimeSpan value) =>
        Key?.SetValue(name, value.Ticks, RegistryValueKind.QWord);
}
