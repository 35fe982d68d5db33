/*
 * Builds one delivery URL for an image from its render settings. It collects transformation tokens
 * in a list in a fixed order: defaults, transparency, quality, progressive flag, crop or
 * thumbnail, then scaling. A token that begins with '/' starts a new chained stage, so joining
 * with commas and collapsing ",/" to "/" produces the chain. The path then depends on whether the
 * image's provider resolves to CloudinaryImageProvider (that provider's resource URL plus the Id)
 * or not (host, cloud name, upload path, optional prefix, provider and Id, and sometimes the
 * filename).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BrivoTra.Episerver.AdaptiveImages.Cloudinary.ImageProvider;
using BrivoTra.Episerver.AdaptiveImages.Providers;
using BrivoTra.Episerver.AdaptiveImages.Rendering;
using System.Web;
using Orientation = BrivoTra.Episerver.AdaptiveImages.Core.Orientation;

namespace BrivoTra.Episerver.AdaptiveImages.Cloudinary
{
    public class CloudinaryUrlBuilder : Core.IAdaptiveImageUrlBuilder
    {
        private readonly ICloudinarySettings _settings;

        public CloudinaryUrlBuilder(ICloudinarySettings settings)
        {
            _settings = settings;
        }

        public ICloudinarySettings Settings => _settings;

        /// <summary>
        /// If width times height exceeds maxDimensions, the method keeps the aspect ratio and
        /// truncates to the largest size that fits. For example, 8000x6000 with a limit of
        /// 25,000,000 gives a ratio of 1.333, a width of sqrt(33,333,333) = 5773 and a height of
        /// 4329. Otherwise it returns the original size, which includes zero sizes.
        /// </summary>
        internal static Tuple<int, int> GetValidMaxDimensions(int originalWidth, int originalHeight, int maxDimensions)
        {
            var pixels = originalWidth * originalHeight;
            double aspectRatio = (double)originalWidth / originalHeight;

            if (pixels > maxDimensions)
            {
                var width = (int)Math.Sqrt(maxDimensions * aspectRatio);
                var height = (int)(width / aspectRatio);

                return new Tuple<int, int>(width, height);
            }

            return new Tuple<int, int>(originalWidth, originalHeight);
        }

        /// <summary>
        /// It throws when settings are disabled, returns null for a blank image Id, and throws
        /// ArgumentException for a blank provider, in that order.
        /// </summary>
        public virtual string GetImageUrl(ImageRenderSettings renderSettings)
        {
            if (!Settings.Enabled)
            {
                throw new NotSupportedException("Cloudinary is disabled, please verify configuration settings");
            }

            if (string.IsNullOrWhiteSpace(renderSettings.Image.Id))
            {
                // no matter what we do we can't return a correct path to
                // the image if we dont have an ID
                return null;
            }

            if (string.IsNullOrWhiteSpace(renderSettings.Image.Provider))
            {
                throw new ArgumentException("No image provider specified");
            }

            // for simplicity's sake we'll parse the value from megapixels
            // (which is more user friendly) into just pixels
            int maxPixels = Settings.MaxDimensions * 1000 * 1000;

            var urlTransformations = new List<string>();

            string defaultParameters = Settings.DefaultParameters;
            // With the default "f_auto,dpr_auto" this adds the two tokens f_auto and dpr_auto.
            if (!string.IsNullOrWhiteSpace(defaultParameters))
            {
                // Split defaultParameters at ','
                urlTransformations.AddRange(defaultParameters.Split(',').Select(s => s.Trim().ToLower()));
            }

            // JPEG has no alpha channel, so the transparency handling below is skipped for .jpg
            // and .jpeg names. A null filename counts as not JPEG.
            bool isJpeg = renderSettings.Image.Filename?.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) == true ||
                          renderSettings.Image.Filename?.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) == true;

            if (Settings.PreserveTransparency && !isJpeg)
            {
                if (urlTransformations.Any())
                {
                    // since parameters are already specified, we have to explicitly
                    // add the flag for preserve transparency
                    urlTransformations.Add("fl_preserve_transparency");
                }
                else
                {
                    // we don't have any specified parameters, add 'f_auto'
                    urlTransformations.Add("f_auto");
                }
            }

            // setup quality if valid value has been provided
            string quality = renderSettings.Quality.HasValue && renderSettings.Quality.Value >= 0 &&
                             renderSettings.Quality.Value <= 100
                ? renderSettings.Quality.Value.ToString()
                : "auto";

            // A quality of 80 gives q_80, while a missing value or one outside 0 to 100 (such as
            // 150) gives q_auto.
            urlTransformations.Add("q_" + quality);

            // Any other option value adds no progressive flag.
            switch (renderSettings.ProgressiveRendering)
            {
                case ProgressiveRenderingOption.Disabled:
                    urlTransformations.Add("fl_progressive:none");
                    break;
                case ProgressiveRenderingOption.Enabled:
                    urlTransformations.Add("fl_progressive");
                    break;
                case ProgressiveRenderingOption.ForceSteep:
                    urlTransformations.Add("fl_progressive:steep");
                    break;
            }

            // A zero crop width or height is taken to reach the image's right or bottom edge. The
            // value is written back into renderSettings.Cropping before it is read.
            if (renderSettings.Cropped)
            {
                if (renderSettings.Cropping.Width == 0)
                {
                    renderSettings.Cropping.Right = renderSettings.Image.Width;
                }

                if (renderSettings.Cropping.Height == 0)
                {
                    renderSettings.Cropping.Bottom = renderSettings.Image.Height;
                }

                // The leading '/' starts a new stage after the format and quality tokens. A
                // thumbnail uses the shorter crop side with ar_1.0, so a 400x300 crop gives
                // /w_300,ar_1.0.
                urlTransformations.Add($"/w_{(!renderSettings.Thumbnail ? renderSettings.Cropping.Width : Math.Min(renderSettings.Cropping.Width, renderSettings.Cropping.Height))}");
                urlTransformations.Add(!renderSettings.Thumbnail ? $"h_{renderSettings.Cropping.Height}" : "ar_1.0");

                // An explicit offset places the crop exactly. A null Left or Top becomes 0.
                if (renderSettings.Cropping.HasOffset)
                {
                    urlTransformations.Add($"x_{renderSettings.Cropping.Left.GetValueOrDefault()}");
                    urlTransformations.Add($"y_{renderSettings.Cropping.Top.GetValueOrDefault()}");
                    urlTransformations.Add("c_crop");
                }
                else
                {
                    // Without an offset the service picks the focus (g_auto) and fills the crop
                    // box. c_crop is used instead when the crop area is above maxPixels.
                    urlTransformations.Add(renderSettings.Cropping.Width * renderSettings.Cropping.Height > maxPixels ? "c_crop" : "c_fill");
                    urlTransformations.Add("g_auto");
                }
            }
            else if (renderSettings.Thumbnail)
            {
                // A thumbnail with no crop becomes a square c_thumb with automatic gravity.
                urlTransformations.AddRange(new[] { "ar_1.0", "c_thumb", "g_auto" });
            }

            // This uses the cropping area even when Cropped is false, so a large crop rectangle
            // alone can trigger scaling.
            var downscaled = (renderSettings.Cropping.Width * renderSettings.Cropping.Height) > maxPixels;

            if (renderSettings.Resized || downscaled)
            {
                // The pixel limit is applied to the requested output Dimensions, not to the crop.
                var maxDimensions = GetValidMaxDimensions(renderSettings.Dimensions.Width, renderSettings.Dimensions.Height, maxPixels);

                int maxWidth = maxDimensions.Item1;
                int maxHeight = maxDimensions.Item2;

                int limitWidth = Math.Min(renderSettings.Dimensions.Width, maxWidth);
                int limitHeight = Math.Min(renderSettings.Dimensions.Height, maxHeight);

                // A non-thumbnail gets both width and height, for example "/w_1200,h_800" then
                // "c_scale". A thumbnail gets only a width (the larger side if landscape, the
                // smaller otherwise), and the earlier ar_1.0 keeps it square.
                int longestImageSide = !renderSettings.Thumbnail ? limitWidth : renderSettings.Orientation == Orientation.Landscape ? Math.Max(limitWidth, limitHeight) : Math.Min(limitWidth, limitHeight);
                string heightTransformation = !renderSettings.Thumbnail ? $",h_{limitHeight}" : "";

                urlTransformations.Add($"/w_{longestImageSide}{heightTransformation}");
                urlTransformations.Add("c_scale");

            }

            // The escaped filename is used only when it has an extension; otherwise this is "".
            var imagePath = !string.IsNullOrWhiteSpace(renderSettings.Image.Filename) &&
                                Path.HasExtension(renderSettings.Image.Filename)
                ? Uri.EscapeUriString(renderSettings.Image.Filename)
                : "";

            var imageProvider = HttpUtility.UrlPathEncode(renderSettings.Image.Provider);

            var imageProviderResolved = ImageProviderFactory.Instance.Resolve(renderSettings.Image.Provider);

            // The filename is appended only when the Id does not already end with its base name.
            // For example, Id "abc/photo" with "photo.jpg" gives null, so the name is not
            // repeated.
            string filename = Path.HasExtension(renderSettings.Image.Filename) &&
                              !renderSettings.Image.Id.EndsWith(
                                  Path.GetFileNameWithoutExtension(renderSettings.Image.Filename))
                ? imagePath
                : null;

            // transformations starting with '/' begin a new chained transformation
            string transformations = string.Join(",", urlTransformations).Replace(",/", "/");

            string imageUrl;

            // This branch uses the provider's own base URL. HostName, CloudName, UrlPrefix and the
            // filename play no part here.
            if (imageProviderResolved is CloudinaryImageProvider cloudinaryProvider)
            {
                imageUrl = $"{VirtualPathUtility.AppendTrailingSlash(cloudinaryProvider.GetResourceUrl(null))}" +
                           $"{VirtualPathUtility.AppendTrailingSlash(transformations)}{Uri.EscapeUriString(renderSettings.Image.Id)}";
            }
            else
            {
                imageUrl = $"https://" +
                           $"{Settings.HostName}/" +
                           $"{Settings.CloudName}/" +
                           $"image/upload/" +
                           $"{transformations}/" +
                           $"{(!string.IsNullOrWhiteSpace(Settings.UrlPrefix) ? Settings.UrlPrefix + "/" : "")}" +
                           $"{imageProvider}/" +
                           $"{renderSettings.Image.Id}";
                if (!string.IsNullOrWhiteSpace(filename))
                {
                    imageUrl = VirtualPathUtility.AppendTrailingSlash(imageUrl) + filename;
                }
            }

            // Lowercasing covers the whole URL, including the Id and filename.
            if (Settings.LowerCaseUrls)
            {
                imageUrl = imageUrl.ToLower();
            }

            return imageUrl;
        }
    }
}
