/*
 * Provider option that carries the Cloudinary folder path Search and Upload target.
 */
using BrivoTra.Episerver.AdaptiveImages.Providers;

namespace BrivoTra.Episerver.AdaptiveImages.Cloudinary.ImageProvider
{
    public class CloudinaryImageProviderOption : ImageProviderOption
    {
        public string Folder { get; set; }
    }
}
