/*
 * Checks how the start-up module turns appSettings into container registrations and into the
 * add-on's global file size limit. The helper sets that limit to 1 before each configuration run,
 * so a test can tell whether the run overwrote it.
 */
using System;
using BrivoTra.Episerver.AdaptiveImages.Cloudinary;
using BrivoTra.Episerver.AdaptiveImages.Configuration;
using BrivoTra.Episerver.AdaptiveImages.Core;
using EPiServer.ServiceLocation;
using Xunit;

namespace Tests
{
    public class StartupTests
    {
        private static ServiceContainer ConfigureContainer(string cloudName, string maxFilesize)
        {
            // Sentinel value: it stays 1 unless configuration copies a usable MaxFilesize over it.
            AddonSettings.MaxImageFilesize = 1;
            // An empty MaxDimensions and an upper-case "TRUE" test the parsing fallbacks checked
            // in the last test.
            TestSupport.SetAppSettings("Cloudinary:CloudName", cloudName, "Cloudinary:ApiKey", "key", "Cloudinary:ApiSecret", "secret",
                "Cloudinary:MaxFilesize", maxFilesize, "Cloudinary:MaxDimensions", "", "Cloudinary:PreserveTransparency", "TRUE");
            var context = new ServiceConfigurationContext();
            new CloudinaryInitialization().ConfigureContainer(context);
            return context.Services;
        }

        [Fact]
        public void ConfigureContainer_RegistersSettingsBuilderAndFilesizeLimit()
        {
            var services = ConfigureContainer("demo", "2048");

            var settings = services.GetInstance<ICloudinarySettings>();
            Assert.Equal("demo", settings.CloudName);
            // The registered builder holds the very settings instance the container hands out.
            Assert.Same(settings, ((CloudinaryUrlBuilder)services.GetInstance<IAdaptiveImageUrlBuilder>()).Settings);
            Assert.Equal(2048, AddonSettings.MaxImageFilesize);
        }

        [Fact]
        public void ConfigureContainer_WithoutCloudName_RegistersNoBuilder()
        {
            // A cloud name of only whitespace leaves the settings disabled; no builder is
            // registered, so resolving one throws, and the limit keeps the sentinel.
            var services = ConfigureContainer(" ", "2048");

            Assert.False(services.GetInstance<ICloudinarySettings>().Enabled);
            Assert.Throws<InvalidOperationException>(() => services.GetInstance<IAdaptiveImageUrlBuilder>());
            Assert.Equal(1, AddonSettings.MaxImageFilesize);
        }

        [Fact]
        public void Settings_FallBackOnUnparsableValues_AndZeroFilesizeKeepsAddonLimit()
        {
            var settings = ConfigureContainer("demo", "abc").GetInstance<ICloudinarySettings>();
            // "abc" does not parse, so MaxFilesize falls back to 10 × 1024 = 10240, MaxDimensions
            // to 25 after its empty value, and "TRUE" reads as true.
            Assert.Equal(10 * 1024, settings.MaxFilesize);
            Assert.Equal(25, settings.MaxDimensions);
            Assert.True(settings.PreserveTransparency);

            // A zero MaxFilesize is not copied, leaving the sentinel 1.
            ConfigureContainer("demo", "0");
            Assert.Equal(1, AddonSettings.MaxImageFilesize);
        }
    }
}
