/*
 * Picks the UI language and serves its strings: "auto" follows the Windows UI language, otherwise
 * zh-CN or en-US. Each language is one ResourceDictionary of strings (Strings.<code>.xaml). The
 * user's choice is kept in a small file under the local application data folder.
 */
using System.Globalization;
using System.IO;
using System.Windows;

namespace AirTouch.App.Localization;

/// <summary>A selectable language: a culture code, or "auto" for the system language.</summary>
public sealed record LanguageOption(string Code, string DisplayName);

public static class LocalizationManager
{
    private static readonly string PreferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AirTouch", "language.txt");

    private static ResourceDictionary _strings = new();
    private static CultureInfo _culture = CultureInfo.InstalledUICulture;

    public static IReadOnlyList<LanguageOption> SupportedLanguages { get; } = new[]
    {
        new LanguageOption("auto", "跟随系统"),
        new LanguageOption("zh-CN", "简体中文"),
        new LanguageOption("en-US", "English"),
    };

    /// <summary>The saved choice: "auto" or one of the culture codes.</summary>
    public static string SelectedPreference { get; private set; } = "auto";

    /// <summary>True when the culture in effect writes right to left.</summary>
    public static bool IsRightToLeft => _culture.TextInfo.IsRightToLeft;

    public static event Action? LanguageChanged;

    /// <summary>Loads the saved choice, or follows the system when there is none.</summary>
    public static void Initialize()
    {
        string saved;
        try { saved = File.Exists(PreferencePath) ? File.ReadAllText(PreferencePath).Trim() : "auto"; }
        catch { saved = "auto"; }
        ApplyLanguage(saved, false);
    }

    /// <summary>
    /// Switches the strings to code ("auto" = Windows UI language; Chinese cultures get zh-CN, all
    /// others en-US), raises LanguageChanged and, when persist, saves the choice.
    /// </summary>
    public static void ApplyLanguage(string code, bool persist)
    {
        if (!SupportedLanguages.Any(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))) code = "auto";
        SelectedPreference = code;
        _culture = code == "auto" ? CultureInfo.InstalledUICulture : CultureInfo.GetCultureInfo(code);
        var table = _culture.TwoLetterISOLanguageName == "zh" ? "zh-CN" : "en-US";
        _strings = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/src/Localization/Strings.{table}.xaml", UriKind.Absolute)
        };

        if (persist)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
                File.WriteAllText(PreferencePath, code);
            }
            catch { /* the choice still holds for this run */ }
        }
        LanguageChanged?.Invoke();
    }

    /// <summary>The string for key in the current language, or the key itself when it is missing.</summary>
    public static string Get(string key) => _strings[key] as string ?? key;

    public static string Format(string key, params object[] args) => string.Format(_culture, Get(key), args);
}
