/*
 * Checks the URL builder's path for images of providers other than Cloudinary. Url makes an
 * 800×600 "photo.jpg" asset with id "abc123" from provider "episerver", applies each test's
 * changes to the render settings and runs a builder directly over settings for cloud "demo" on
 * host "images.example.com". Built URLs run: host upload base, a segment of default parameters and
 * quality, an optional transformation segment, then an optional prefix, provider, id and filename.
 */
using System;
using BrivoTra.Episerver.AdaptiveImages.Cloudinary;
using BrivoTra.Episerver.AdaptiveImages.Core;
using BrivoTra.Episerver.AdaptiveImages.Providers;
using BrivoTra.Episerver.AdaptiveImages.Rendering;
using EPiServer.ServiceLocation;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The builder's branch for images of providers other than Cloudinary.
    /// </summary>
    public class UrlBuilderTests
    {
        /// <summary>
        /// Expected start of every built URL: the configured host, then the cloud name and
        /// "/image/upload/".
        /// </summary>
        private const string Upload = "https://images.example.com/demo/image/upload/";

        private static string Url(Action<ImageRenderSettings> change, CloudinarySettings settings = null)
        {
            var renderSettings = new ImageRenderSettings
            {
                Image = new ImageProviderAsset { Id = "abc123", Provider = "episerver", Filename = "photo.jpg", Width = 800, Height = 600 }
            };
            change(renderSettings);
            // The default MaxDimensions of 25 leaves the 800×600 image unscaled; the resizing test
            // lowers it to 1.
            return new CloudinaryUrlBuilder(settings ?? new CloudinarySettings { CloudName = "demo", HostName = "images.example.com", MaxDimensions = 25 })
                .GetImageUrl(renderSettings);
        }

        [Fact]
        public void StartedBuilder_BuildsUrlOnHostWithPrefixProviderIdAndFilename()
        {
            // UploadUrlPrefix "remote" is inserted before the provider segment of the URL.
            TestSupport.SetAppSettings("Cloudinary:CloudName", "demo", "Cloudinary:ApiKey", "key", "Cloudinary:ApiSecret", "secret",
                "Cloudinary:HostName", "images.example.com", "Cloudinary:UploadUrlPrefix", "remote", "Cloudinary:PreserveTransparency", "false");
            var context = new ServiceConfigurationContext();
            new CloudinaryInitialization().ConfigureContainer(context);
            var renderSettings = new ImageRenderSettings { Image = new ImageProviderAsset { Id = "abc123", Provider = "episerver", Filename = "photo.jpg" } };

            Assert.Equal(Upload + "f_auto,dpr_auto,q_auto/remote/episerver/abc123/photo.jpg",
                context.Services.GetInstance<IAdaptiveImageUrlBuilder>().GetImageUrl(renderSettings));
        }

        [Fact]
        public void Crop_WithOffsetIsExact_WithoutIsFilledFromImageEdges_ThumbnailIsSquare()
        {
            // An exact crop uses width Right − Left = 400, height Bottom − Top = 300 and offsets x
            // = Left, y = Top; without a Cropping, the full 800×600 is filled with automatic
            // gravity.
            Assert.Contains("q_auto/w_400,h_300,x_10,y_20,c_crop/", Url(s =>
            {
                s.Cropped = true;
                s.Cropping = new Cropping { Left = 10, Top = 20, Right = 410, Bottom = 320 };
            }));
            Assert.Contains("q_auto/w_800,h_600,c_fill,g_auto/", Url(s => s.Cropped = true));
            // A cropped thumbnail of a 400×300 region becomes square at the shorter side, 300,
            // with aspect ratio 1.0.
            Assert.Contains("q_auto/w_300,ar_1.0,c_fill,g_auto/", Url(s =>
            {
                s.Cropped = s.Thumbnail = true;
                s.Cropping = new Cropping { Right = 400, Bottom = 300 };
            }));
        }

        [Fact]
        public void Thumbnail_WithoutCrop_IsAutomaticSquare()
        {
            // Without a crop, the square thumbnail goes into the first segment as c_thumb.
            Assert.Contains("q_auto,ar_1.0,c_thumb,g_auto/", Url(s => s.Thumbnail = true));
        }

        [Fact]
        public void Quality_InRangeIsKept_OutOfRangeIsAuto()
        {
            // 80 is kept as q_80; 150 is out of range and falls back to q_auto.
            Assert.Contains(",q_80/", Url(s => s.Quality = 80));
            Assert.Contains(",q_auto/", Url(s => s.Quality = 150));
        }

        [Fact]
        public void ProgressiveRendering_AddsItsFlag()
        {
            // Each progressive option maps to its own fl_progressive form.
            Assert.Contains("q_auto,fl_progressive:none/", Url(s => s.ProgressiveRendering = ProgressiveRenderingOption.Disabled));
            Assert.Contains("q_auto,fl_progressive/", Url(s => s.ProgressiveRendering = ProgressiveRenderingOption.Enabled));
            Assert.Contains("q_auto,fl_progressive:steep/", Url(s => s.ProgressiveRendering = ProgressiveRenderingOption.ForceSteep));
        }

        [Fact]
        public void Resizing_PastMaxDimensions_ScalesDownKeepingAspect()
        {
            // At a limit of 1, a 2000×1000 request (2,000,000 pixels) is scaled by √(1/2) ≈ 0.7071
            // to 1414×707, keeping the 2:1 aspect.
            var onePixelMillion = new CloudinarySettings { CloudName = "demo", HostName = "images.example.com", MaxDimensions = 1 };
            Action<ImageRenderSettings> resize = s =>
            {
                s.Resized = true;
                s.Dimensions = new Dimensions { Width = 2000, Height = 1000 };
            };

            Assert.Contains("q_auto/w_1414,h_707,c_scale/", Url(resize, onePixelMillion));
            // As a portrait thumbnail only one width is kept, 707, the smaller scaled side.
            Assert.Contains("/w_707,c_scale/", Url(s =>
            {
                resize(s);
                s.Thumbnail = true;
                s.Orientation = Orientation.Portrait;
            }, onePixelMillion));
            // A 2000×1000 cropping region alone, without Resized, still produces a scale step.
            Assert.Contains(",c_scale/", Url(s => s.Cropping = new Cropping { Right = 2000, Bottom = 1000 }, onePixelMillion));
        }

        [Fact]
        public void Transparency_IsPreservedForNonJpeg_OrAddsFormatWithoutDefaults()
        {
            var preserving = new CloudinarySettings { CloudName = "demo", HostName = "images.example.com", PreserveTransparency = true };
            // A PNG asset gets fl_preserve_transparency in the default segment, while the default
            // JPEG does not.
            Assert.Contains("upload/f_auto,dpr_auto,fl_preserve_transparency,q_auto/", Url(s => s.Image = new ImageProviderAsset { Id = "a", Provider = "p", Filename = "a.png" }, preserving));
            Assert.Contains("upload/f_auto,dpr_auto,q_auto/", Url(s => { }, preserving));

            // With DefaultParameters emptied, dpr_auto disappears but f_auto stays; an asset
            // without a filename gets no transparency flag.
            preserving.DefaultParameters = "";
            Assert.Contains("upload/f_auto,q_auto/", Url(s => s.Image = new ImageProviderAsset { Id = "a", Provider = "p" }, preserving));
        }

        [Fact]
        public void Filename_IsLeftOutWhenIdEndsWithItOrItHasNoExtension_AndLowerCasingCoversAll()
        {
            // The filename is dropped when the id already ends with its stem, "photo", or when it
            // has no extension.
            Assert.EndsWith("/episerver/abc/photo", Url(s => s.Image = new ImageProviderAsset { Id = "abc/photo", Provider = "episerver", Filename = "photo.jpg" }));
            Assert.EndsWith("/episerver/abc", Url(s => s.Image = new ImageProviderAsset { Id = "abc", Provider = "episerver", Filename = "photo" }));

            // Lower-casing covers the cloud name, provider, id and filename alike, and the spaces
            // become %20.
            var lowerCase = new CloudinarySettings { CloudName = "Demo", HostName = "images.example.com", LowerCaseUrls = true };
            Assert.Equal(Upload + "f_auto,dpr_auto,q_auto/my%20provider/abc/my%20photo.png",
                Url(s => s.Image = new ImageProviderAsset { Id = "ABC", Provider = "My Provider", Filename = "My Photo.PNG" }, lowerCase));
        }

        [Fact]
        public void Disabled_Throws_BlankIdGivesNull_BlankProviderThrows()
        {
            // Settings with no cloud name make the builder throw; a blank id yields null rather
            // than a URL; a missing provider throws ArgumentException.
            Assert.Throws<NotSupportedException>(() => Url(s => { }, new CloudinarySettings()));
            Assert.Null(Url(s => s.Image = new ImageProviderAsset { Id = " ", Provider = "episerver" }));
            Assert.Throws<ArgumentException>(() => Url(s => s.Image = new ImageProviderAsset { Id = "abc" }));
        }
    }
}
