/*
 * Registers the Cloudinary services at site startup, after DependenciesInitialization has run.
 * Settings are read from configuration once and always registered as a singleton. The URL builder
 * and the add-on file size limit are set only when CloudName enables the integration. Initialize
 * and Uninitialize do nothing.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using BrivoTra.Episerver.AdaptiveImages.Configuration;
using BrivoTra.Episerver.AdaptiveImages.Core;
using BrivoTra.Episerver.AdaptiveImages.Initialization;

namespace BrivoTra.Episerver.AdaptiveImages.Cloudinary
{
    [InitializableModule]
    [ModuleDependency(typeof(DependenciesInitialization))]
    public class CloudinaryInitialization : IConfigurableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            var cloudinarySettings = CloudinarySettings.FromConfig();

            context.Services.AddSingleton<ICloudinarySettings>(cloudinarySettings);

            if (cloudinarySettings.Enabled)
            {
                // set max file size for Adaptive Images processor
                if (cloudinarySettings.MaxFilesize > 0)
                {
                    AddonSettings.MaxImageFilesize = cloudinarySettings.MaxFilesize;
                }

                // The builder gets the same settings instance that was registered above.
                context.Services.AddSingleton<IAdaptiveImageUrlBuilder>(new CloudinaryUrlBuilder(cloudinarySettings));
            }
        }

        public void Initialize(InitializationEngine context)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }
    }
}
