/*
 * Looks up UI strings in two embedded resource sets, one English and one Russian, chosen by a
 * language fixed once at startup. Initialize must run first: it builds both managers and sets the
 * UI culture. Until then, Get returns the key itself. Get passes the shared static state to
 * ResolveString, which tries a test reader first, then Russian, then English, and falls back to
 * the key.
 */
using System.Resources;
using System.Threading;
using System.Globalization;
using System.Reflection;

namespace AlwaysAwake.App.Infrastructure.Localization;

public static class AppResources
{
    private const string EnBaseName = "AlwaysAwake.App.Localization.Resources";
    private const string RuBaseName = "AlwaysAwake.App.Localization.Resources.ru";

    private static readonly Assembly Assembly = typeof(AppResources).Assembly;

    private static ResourceManager? _enManager;
    private static ResourceManager? _ruManager;
    private static EffectiveUiLanguage _effectiveLanguage;
    private static IAppResourceReader? _testReader;
    /// <summary>
    /// Set from 0 to 1 by the first Initialize call that wins, and back to 0 by ResetForTests.
    /// </summary>
    private static int _initialized;

    public static bool IsInitialized => Volatile.Read(ref _initialized) == 1;

    public static EffectiveUiLanguage EffectiveLanguage => _effectiveLanguage;

    public static void Initialize(EffectiveUiLanguage effectiveLanguage)
    {
        // Only the first call takes effect. Later calls keep the first language, even if they pass
        // another.
        if (Interlocked.CompareExchange(ref _initialized, 1, 0) != 0)
        {
            return;
        }

        _effectiveLanguage = effectiveLanguage;
        _enManager = new ResourceManager(EnBaseName, Assembly);
        _ruManager = new ResourceManager(RuBaseName, Assembly);

        CultureInfo culture = effectiveLanguage == EffectiveUiLanguage.Ru
            ? CultureInfo.GetCultureInfo("ru")
            : CultureInfo.GetCultureInfo("en");
        Thread.CurrentThread.CurrentUICulture = culture;
        // Threads created afterwards also start with this UI culture.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    internal static void SetTestReaderForTests(IAppResourceReader reader)
    {
        _testReader = reader;
    }

    internal static void ResetForTests()
    {
        // Clearing the flag lets the next Initialize in a test run fully again.
        Interlocked.Exchange(ref _initialized, 0);
        _enManager = null;
        _ruManager = null;
        _testReader = null;
        _effectiveLanguage = EffectiveUiLanguage.En;
        CultureInfo culture = CultureInfo.GetCultureInfo("en");
        Thread.CurrentThread.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    public static string Get(string key)
    {
        return ResolveString(key, _effectiveLanguage, _testReader, _enManager, _ruManager);
    }

    internal static string ResolveString(
        string key,
        EffectiveUiLanguage effectiveLanguage,
        IAppResourceReader? testReader,
        ResourceManager? enManager,
        ResourceManager? ruManager)
    {
        // A null or empty key yields an empty string, not the key.
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        try
        {
            // When a test reader is set, it replaces both managers entirely.
            if (testReader != null)
            {
                return ResolveFromReader(key, effectiveLanguage, testReader);
            }

            if (effectiveLanguage == EffectiveUiLanguage.Ru && ruManager != null)
            {
                string? ru = ruManager.GetString(key, CultureInfo.InvariantCulture);
                // Empty values count as missing, so a blank Russian entry falls through to
                // English.
                if (!string.IsNullOrEmpty(ru))
                {
                    return ru;
                }
            }

            if (enManager != null)
            {
                string? en = enManager.GetString(key, CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(en))
                {
                    return en;
                }
            }
        }
        catch
        {
            // Fall through to key fallback.
        }

        // Reached when no source returned a non-empty value or a lookup threw. For example, with
        // Ru chosen and a key found in neither set, the caller gets the key text back.
        return key;
    }

    private static string ResolveFromReader(string key, EffectiveUiLanguage effectiveLanguage, IAppResourceReader reader)
    {
        if (effectiveLanguage == EffectiveUiLanguage.Ru)
        {
            string ru = reader.GetRu(key);
            if (!string.IsNullOrEmpty(ru))
            {
                return ru;
            }

            string en = reader.GetEn(key);
            if (!string.IsNullOrEmpty(en))
            {
                return en;
            }
        }
        else
        {
            // English mode never consults the Russian reader.
            string en = reader.GetEn(key);
            if (!string.IsNullOrEmpty(en))
            {
                return en;
            }
        }

        return key;
    }
}
