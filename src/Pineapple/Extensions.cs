/*
 * Formats a time of day as 24-hour hours and minutes, such as 14:05.
 */
using System;

namespace Pineapple;

static class Extensions
{
    public static string ToClock(this DateTime time) => time.ToString("HH:mm");
    public static string ToClock(this TimeSpan timeOfDay) => timeOfDay.ToString(@"hh\:mm");
}
