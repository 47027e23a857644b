/*
 * Translates Japanese UI text into English when needed. Initialize picks the language once, and
 * Get then uses each Japanese string as a key into an embedded JSON table, returning the Japanese
 * text when no entry exists.
 */
using System.Globalization;
using System.Text.Json;

namespace Smtp4DevLite;

internal static class UiText
{
    /// <summary>
    /// The table loads on the first English lookup; a missing resource throws at that point.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> EnglishStrings = new(() =>
    {
        using var stream = typeof(UiText).Assembly.GetManifestResourceStream("Smtp4DevLite.UiStrings.en.json")
            ?? throw new InvalidOperationException("UI translation resource not found.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    });

    public static bool IsEnglish { get; private set; }

    public static UiLanguage ResolveLanguage(UiLanguage language, CultureInfo systemLanguage) => language switch
    {
        UiLanguage.Japanese => UiLanguage.Japanese,
        UiLanguage.English => UiLanguage.English,
        _ => systemLanguage.TwoLetterISOLanguageName == "ja" ? UiLanguage.Japanese : UiLanguage.English
    };

    public static void Initialize(UiLanguage language)
    {
        // Call this before Get; until then IsEnglish is false and all text stays Japanese.
        IsEnglish = ResolveLanguage(language, CultureInfo.CurrentUICulture) == UiLanguage.English;
    }

    public static string Get(string japanese) =>
        IsEnglish && EnglishStrings.Value.TryGetValue(japanese, out var english) ? english : japanese;

    public static string Format(FormattableString text) =>
        string.Format(CultureInfo.CurrentCulture, Get(text.Format), text.GetArguments());
}
