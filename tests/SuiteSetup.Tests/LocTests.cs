using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SuiteSetup.App.ViewModels;
using SuiteSetup.Core.Localization;
using Xunit;

namespace SuiteSetup.Tests
{
    public sealed class LocTests : IDisposable
    {
        private readonly CultureInfo _ui = Thread.CurrentThread.CurrentUICulture;

        public void Dispose()
        {
            Thread.CurrentThread.CurrentUICulture = _ui;
            Loc.SetLanguage("en");
        }

        [Fact]
        public void LanguageViewModelOffersTheSixAndSelects()
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-CA");
            var model = new LanguageViewModel();
            Assert.Equal(["en", "es", "de", "it", "fr", "zh"], model.Options.Select(o => o.Code));
            Assert.Equal(["fr"], model.Options.Where(o => o.IsSuggested).Select(o => o.Code));
            Assert.Equal(["it"], new LanguageViewModel("it").Options.Where(o => o.IsSuggested).Select(o => o.Code));

            var raised = 0;
            model.Chosen += (_, _) => raised++;
            model.SelectCommand.Execute("de");
            Assert.Equal((null, 0), (model.ChosenCode, raised));
            model.SelectCommand.Execute(model.Options[5]);
            Assert.Equal(("zh", 1), (model.ChosenCode, raised));

            Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
            Assert.Equal("en", Loc.SystemLanguage().Code);
            Assert.Null(Loc.Find("pt"));
        }

        [Fact]
        public void EveryLanguageHasTheEnglishKeysAndPlaceholders()
        {
            var english = Table("en");
            foreach (var code in Loc.Languages.Select(l => l.Code))
            {
                var table = Table(code);
                Assert.Equal(english.Keys.OrderBy(k => k), table.Keys.OrderBy(k => k));
                foreach (var pair in english)
                    Assert.True(Placeholders(pair.Value) == Placeholders(table[pair.Key]), $"{code}: {pair.Key}");
            }

            Loc.SetLanguage("zh");
            Assert.Equal("missing.key", Loc.T("missing.key"));
            Assert.NotEqual(english["wizard.next"], Loc.T("wizard.next"));
        }

        [Theory]
        [InlineData("en", "1.5 MB")]
        [InlineData("de", "1,5 MB")]
        [InlineData("fr", "1,5 MB")]
        [InlineData("es", "1,5 MB")]
        public void FormatsInTheLanguagesCulture(string code, string mb)
        {
            Loc.SetLanguage(code);
            Assert.Equal(mb, Loc.FormatSize(1536 * 1024));
            Assert.Equal("999 B", Loc.FormatSize(999));
            Assert.Contains(mb.Replace(" MB", ""), Loc.F("err.unexpected", 1.5));
        }

        private static Dictionary<string, string> Table(string code)
        {
            using var reader = new StreamReader(typeof(Loc).Assembly.GetManifestResourceStream($"SuiteSetup.Core.Localization.Strings.{code}.txt")!);
            return reader.ReadToEnd().Split('\n').Where(l => l.Contains('=')).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        private static string Placeholders(string text) =>
            string.Join(",", Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).OrderBy(v => v));
    }
}
