using System;
using System.Globalization;

namespace Priderel.Core;

/// <summary>
/// Human-readable text for the recordings list: sizes, capture times. Takes the language as a
/// parameter; it does not read any preferences itself.
/// </summary>
public static class LibraryText {
	static readonly string[] MonthsEn = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
	static readonly string[] MonthsEs = { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sept", "oct", "nov", "dic" };

	/// <summary>A decimal with a point for English, with a comma for every other language.</summary>
	public static string Decimal(double value, string language, int digits = 1) {
		// Invariant culture keeps the point whatever the thread's culture is. "F" has no group
		// separators, so the replace touches only the decimal point.
		var s = value.ToString("F" + digits, CultureInfo.InvariantCulture);
		return language == "en" ? s : s.Replace('.', ',');
	}

	/// <summary>bytes → "X KB" / "X.X MB" / "X.XX GB": under 1,000 KB (rounded) in whole KB (at least
	/// 1 for a non-empty file, 0 for an empty one), under 1,000 MB (rounded to tenths) in MB with one
	/// decimal, otherwise in GB with 2 decimals.</summary>
	public static string Size(long bytes, string language) {
		// Rounds away from zero at the KB and the MB tenths before comparing with the boundary.
		double b = Math.Max(0, bytes);
		double kb = Math.Round(b / 1_000, MidpointRounding.AwayFromZero);
		// 999,499 bytes gives "999 KB", and 1 byte gives "1 KB". 999,500 bytes rounds to 1,000 KB
		// and falls through to MB.
		if (kb < 1_000) return $"{(bytes > 0 ? Math.Max(1, (long)kb) : 0)} KB";
		double mb = b / 1_000_000;
		// This compares the value F1 will show, so 999,960,000 bytes reads "1.00 GB", never
		// "1000.0 MB".
		return Math.Round(mb * 10, MidpointRounding.AwayFromZero) / 10 < 1_000
			? $"{Decimal(mb, language)} MB"
			: $"{Decimal(b / 1e9, language, 2)} GB";
	}

	/// <summary>minute, local time → "en": 17 Jul 2026 at 13:36 / "es": 17 jul 2026, 13:36 /
	/// else: d.MM.yyyy HH:mm.</summary>
	public static string Date(DateTime local, string language) => language switch {
		"en" => string.Create(CultureInfo.InvariantCulture, $"{local.Day} {MonthsEn[local.Month - 1]} {local.Year} at {local:HH:mm}"),
		"es" => string.Create(CultureInfo.InvariantCulture, $"{local.Day} {MonthsEs[local.Month - 1]} {local.Year}, {local.Hour}:{local:mm}"),
		_ => local.ToString("d.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
	};
}
