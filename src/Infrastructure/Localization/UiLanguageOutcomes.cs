/*
 * UI language preference, effective language and read and write outcomes; System is preference 0,
 * but only En and Ru can be effective.
 */
namespace AlwaysAwake.App.Infrastructure.Localization;

public enum UiLanguagePreference
{
    System = 0,
    En = 1,
    Ru = 2,
}

public enum EffectiveUiLanguage
{
    En = 0,
    Ru = 1,
}

public enum UiLanguageReadOutcome
{
    Ok = 0,
    ReadError = 1,
}

public enum UiLanguageWriteOutcome
{
    Succeeded = 0,
    WriteError = 1,
}
