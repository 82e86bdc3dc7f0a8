namespace AlwaysAwake.App.Infrastructure.Localization;

/// <summary>
/// Результат чтения настроек UI-языка.
/// </summary>
/// <param name="Outcome">Результат чтения; при любом исходе, кроме Ok, используется <see cref="UiLanguagePreference.System"/>.</param>
/// <param name="Configured">Сохранённый preference при успешном чтении; иначе System.</param>
/// <param name="RawValue">Сырая строка из настроек, если она была; иначе null.</param>
public sealed record UiLanguageReadResult(
    UiLanguageReadOutcome Outcome,
    UiLanguagePreference Configured = UiLanguagePreference.System,
    string? RawValue = null);
