/*
 * Converts between stored epoch seconds and ISO-style timestamps without offset; a null epoch
 * stays null, and parsed strings are read as local time.
 */
using System;
using System.Globalization;

public partial class Program
{
    internal static string? ADate(long? epoch) => epoch is null ? null : Informe.ADate(epoch.Value).ToString("yyyy-MM-ddTHH:mm:ss");
    internal static long EpochDesdeISO(string iso) => new DateTimeOffset(DateTime.SpecifyKind(DateTime.Parse(iso, CultureInfo.InvariantCulture), DateTimeKind.Local)).ToUnixTimeSeconds();
}
