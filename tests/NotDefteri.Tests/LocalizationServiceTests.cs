/*
 * Tests LocalizationService only through its public calls: Azerbaijani lookups fall back to
 * Turkish and then to the key itself, an unknown code resets the language to Turkish, and each
 * language selects its culture and its date format.
 */
using System;
using NotDefteri.Services;
using Xunit;

namespace NotDefteri.Tests
{
    public class LocalizationServiceTests
    {
        private readonly LocalizationService _localization = new LocalizationService();

        [Fact]
        public void Get_FallsBackToTurkishThenToKey()
        {
            _localization.SetLanguage("az");

            Assert.Equal("Yadda saxla", _localization.Get("Save"));
            Assert.Equal("Kalın", _localization.Get("Bold"));
            // A key found in no table comes back unchanged.
            Assert.Equal("NoSuchKey", _localization.Get("NoSuchKey"));
        }

        [Fact]
        public void SetLanguage_UnknownCode_FallsBackToTurkish()
        {
            _localization.SetLanguage("en");
            // Setting "en" first shows that the unknown code replaces the earlier choice instead
            // of leaving it in place.
            _localization.SetLanguage("xx");

            Assert.Equal("tr", _localization.CurrentLanguageCode);
            Assert.Equal("Kaydet", _localization.Get("Save"));
        }

        /// <summary>
        /// The az row passes null, so only its culture name is checked.
        /// </summary>
        [Theory]
        [InlineData("en", "en-US", "Deleted at: 05 Oct 2024 14:07")]
        [InlineData("az", "az-AZ", null)]
        [InlineData("tr", "tr-TR", "Silinme: 05 Eki 2024 14:07")]
        public void GetCulture_FollowsLanguage(string code, string culture, string? formatted)
        {
            _localization.SetLanguage(code);

            Assert.Equal(culture, _localization.GetCulture().Name);
            if (formatted != null)
            {
                Assert.Equal(formatted, _localization.Format("TrashDeletedAt", new DateTime(2024, 10, 5, 14, 7, 0)));
            }
        }
    }
}
