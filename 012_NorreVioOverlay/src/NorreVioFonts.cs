/*
 * Exposes font families loaded from the overlay assembly's Fonts folder, one with a Segoe UI
 * fallback for UI text, plus a trimmed, case-insensitive Noto Sans name check.
 */
using System;
using System.Windows.Media;
namespace NorreVio.Overlay;

public static class NorreVioFonts
{
 public const string NotoSansName = "Noto Sans";
 static Uri Location()
 {
  _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
  return new Uri("pack://application:,,,/NorreVio.Overlay;component/Fonts/");
 }

 private static readonly Uri location = Location();
 public static FontFamily Ui { get; } = new(location, "./#Noto Sans, Segoe UI");
 public static FontFamily NotoSans { get; } = new(location, "./#Noto Sans");
 public static bool IsNotoSans(string? family)
 {
  return NotoSansName.Equals(family?.Trim(), StringComparison.OrdinalIgnoreCase);
 }
}
