/*
 * Settings contract for the Cloudinary integration: account name, host, URL shaping, size limits
 * and an on/off switch. Only LowerCaseUrls has a setter.
 */
namespace BrivoTra.Episerver.AdaptiveImages.Cloudinary
{
    /// <summary>
    /// Gets the Configuration
    /// </summary>
    public interface ICloudinarySettings
    {
        string CloudName { get; }
        string HostName { get; }
        string UrlPrefix { get; }
        string DefaultParameters { get; }
        bool LowerCaseUrls { get; set; }
        bool PreserveTransparency { get; }
        int MaxDimensions { get; }
        int MaxFilesize { get; }
        bool Enabled { get; }
    }
}
