/*
 * Looks up a resource string by key, in Russian or in English.
 */
namespace AlwaysAwake.App.Infrastructure.Localization;

public interface IAppResourceReader
{
    string GetRu(string key);

    string GetEn(string key);
}
