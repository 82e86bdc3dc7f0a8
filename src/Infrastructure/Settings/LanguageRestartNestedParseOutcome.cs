using System.Text.Json;

namespace AlwaysAwake.App.Infrastructure.Settings;

/// <summary>
/// Result of parsing a language restart snapshot that may hold a nested section; the base part can
/// be valid while the nested one is not.
/// </summary>
public enum LanguageRestartNestedParseOutcome
{
    RootInvalid = 0,
    BaseValidNoNested = 1,
    BaseValidNestedValid = 2,
    BaseValidNestedInvalid = 3,
}
