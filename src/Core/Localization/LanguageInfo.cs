/*
 * Holds one language's code, native name, English name and culture name.
 */
namespace SuiteSetup.Core.Localization
{
    public sealed record LanguageInfo(string Code, string NativeName, string EnglishName, string CultureName);
}
