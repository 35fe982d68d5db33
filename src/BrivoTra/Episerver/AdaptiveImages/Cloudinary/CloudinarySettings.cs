/*
 * Reads the account settings from appSettings keys that start with "Cloudinary:" into one object,
 * which the startup module registers and the URL builder reads. String values are taken as they
 * are, while numeric and boolean values fall back to defaults when missing, blank or unparsable.
 * Whether the integration is on depends only on CloudName.
 */
using System.Configuration;

namespace BrivoTra.Episerver.AdaptiveImages.Cloudinary
{
    public class CloudinarySettings : ICloudinarySettings
    {
        public static CloudinarySettings FromConfig()
        {
            return new CloudinarySettings
            {
                CloudName = ConfigurationManager.AppSettings["Cloudinary:CloudName"],
                ApiKey = ConfigurationManager.AppSettings["Cloudinary:ApiKey"],
                ApiSecret = ConfigurationManager.AppSettings["Cloudinary:ApiSecret"],
                HostName = ConfigurationManager.AppSettings["Cloudinary:HostName"],
                UrlPrefix = ConfigurationManager.AppSettings["Cloudinary:UploadUrlPrefix"],

                PreserveTransparency = GetBoolSetting("Cloudinary:PreserveTransparency", false),
                MaxFilesize = GetIntegerSetting("Cloudinary:MaxFilesize", 10 * 1024),
                MaxDimensions = GetIntegerSetting("Cloudinary:MaxDimensions", 25) // 25 MegaPixels
            };
        }

        public virtual string CloudName { get; set; }
        public virtual string ApiKey { get; set; }
        public virtual string ApiSecret { get; set; }
        public virtual string UrlPrefix { get; set; }
        public virtual string HostName { get; set; }
        public virtual bool PreserveTransparency { get; set; }
        public virtual int MaxFilesize { get; set; }
        public virtual int MaxDimensions { get; set; }

        /// <summary>
        /// Only CloudName is checked, so a non-blank CloudName turns the integration on even if the
        /// other settings are empty.
        /// </summary>
        public virtual bool Enabled => !string.IsNullOrWhiteSpace(CloudName);

        /// <summary>
        /// FromConfig does not read this value, so it stays false unless it is set in code.
        /// </summary>
        public bool LowerCaseUrls { get; set; }

        /// <summary>
        /// Returns the default when the key is missing, blank or not an integer: "abc" gives
        /// defaultValue, while "0" parses and returns 0.
        /// </summary>
        private static int GetIntegerSetting(string name, int defaultValue)
        {
            try
            {
                string settingValue = ConfigurationManager.AppSettings[name];

                if (!string.IsNullOrWhiteSpace(settingValue) && int.TryParse(settingValue, out var value))
                {
                    return value;
                }

            }
            catch
            {
                // ignored
            }

            return defaultValue;
        }

        /// <summary>
        /// Works like GetIntegerSetting; bool.TryParse accepts "true" or "false" in any letter
        /// case, and anything else gives defaultValue.
        /// </summary>
        private static bool GetBoolSetting(string name, bool defaultValue)
        {
            try
            {
                string settingValue = ConfigurationManager.AppSettings[name];

                if (!string.IsNullOrWhiteSpace(settingValue) && bool.TryParse(settingValue, out var value))
                {
                    return value;
                }
            }
            catch
            {
                // ignored
            }

            return defaultValue;
        }

        /// <summary>
        /// These are comma-separated tokens that the builder splits, trims and lowercases. An empty
        /// or blank value adds no default tokens.
        /// </summary>
        public virtual string DefaultParameters { get; set; } = "f_auto,dpr_auto";
    }
}
