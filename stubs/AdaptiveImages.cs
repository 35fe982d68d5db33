/*
 * Stand-in for the base adaptive-images add-on that loads this plug-in (the maker's own, not to be
 * had): only the members the Cloudinary files call, doing what they rely on.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrivoTra.Episerver.AdaptiveImages.Core;
using BrivoTra.Episerver.AdaptiveImages.Providers;
using BrivoTra.Episerver.AdaptiveImages.Rendering;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;

namespace BrivoTra.Episerver.AdaptiveImages.Configuration
{
    public static class AddonSettings
    {
        public static int MaxImageFilesize { get; set; }
        public static int MaxSearchResultSize { get; set; } = 20;
    }
}

namespace BrivoTra.Episerver.AdaptiveImages.Core
{
    public interface IAdaptiveImageUrlBuilder
    {
        string GetImageUrl(ImageRenderSettings renderSettings);
    }

    public enum Orientation
    {
        Landscape,
        Portrait,
        Square
    }
}

namespace BrivoTra.Episerver.AdaptiveImages.Initialization
{
    [InitializableModule]
    public class DependenciesInitialization : IConfigurableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
        }

        public void Initialize(InitializationEngine context)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }
    }
}

namespace BrivoTra.Episerver.AdaptiveImages.Helpers
{
    public static class AsyncUtil
    {
        public static T RunSync<T>(Func<Task<T>> task)
        {
            return Task.Run(task).GetAwaiter().GetResult();
        }
    }
}

namespace BrivoTra.Episerver.AdaptiveImages.Providers
{
    public interface IImageProvider
    {
        string Name { get; }
        string DisplayName { get; }
        bool UploadsEnabled { get; }
        ImageProviderMetaDataProperty MetadataProperties { get; }
        IList<IImageProviderOption> Options { get; }
        IImageProviderAsset Get(string id);
        IImageProviderAssetData Download(string id);
        IEnumerable<IImageProviderAsset> Search(string criteria, IEnumerable<IImageProviderOption> options = null, int? searchResultPage = null);
        IImageProviderAsset Update(IImageProviderAsset metadata, IEnumerable<IImageProviderOption> options = null);
        IImageProviderAsset Upload(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption> options = null);
    }

    /// <summary>
    /// Providers registered by the host, found by their Name.
    /// </summary>
    public class ImageProviderFactory
    {
        private readonly Dictionary<string, IImageProvider> _providers = new Dictionary<string, IImageProvider>();

        public static ImageProviderFactory Instance { get; } = new ImageProviderFactory();

        public void Register(IImageProvider provider)
        {
            _providers[provider.Name] = provider;
        }

        public IImageProvider Resolve(string name)
        {
            return _providers.TryGetValue(name, out var provider) ? provider : null;
        }
    }

    [Flags]
    public enum ImageProviderOptionCapability
    {
        None = 0,
        List = 1,
        Search = 2,
        Post = 4,
        Patch = 8
    }

    [Flags]
    public enum ImageProviderMetaDataProperty
    {
        None = 0,
        Id = 1,
        Keywords = 2,
        Name = 4,
        Description = 8
    }

    public interface IImageProviderOption
    {
        string Id { get; }
        string DisplayName { get; }
        int? SearchResultPageSize { get; }
        ImageProviderOptionCapability Capabilities { get; }
        IList<IImageProviderOption> Children { get; }
    }

    public class ImageProviderOption : IImageProviderOption
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public int? SearchResultPageSize { get; set; }
        public ImageProviderOptionCapability Capabilities { get; set; }
        public IList<IImageProviderOption> Children { get; set; }
    }

    public interface IImageProviderAsset
    {
        string Id { get; }
        string Provider { get; }
        string Name { get; }
        string Description { get; }
        string Filename { get; }
        IEnumerable<string> Keywords { get; }
        int Width { get; }
        int Height { get; }
        long Filesize { get; }
        string Thumbnail { get; }
    }

    public class ImageProviderAsset : IImageProviderAsset
    {
        public string Id { get; set; }
        public string Provider { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Filename { get; set; }
        public IEnumerable<string> Keywords { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Filesize { get; set; }
        public string Thumbnail { get; set; }
    }

    public interface IImageProviderAssetData
    {
        byte[] Bytes { get; }
        string MimeType { get; }
    }

    public class ImageProviderAssetData : IImageProviderAssetData
    {
        public byte[] Bytes { get; set; }
        public string MimeType { get; set; }
    }

    public class ImageProviderException : Exception
    {
        public ImageProviderException(IImageProvider provider, string message) : base(message)
        {
            Provider = provider;
        }

        public IImageProvider Provider { get; }
    }
}

namespace BrivoTra.Episerver.AdaptiveImages.Rendering
{
    public enum ProgressiveRenderingOption
    {
        Default,
        Disabled,
        Enabled,
        ForceSteep
    }

    public class ImageRenderSettings
    {
        public IImageProviderAsset Image { get; set; }
        public int? Quality { get; set; }
        public ProgressiveRenderingOption ProgressiveRendering { get; set; }
        public bool Cropped { get; set; }
        public Cropping Cropping { get; set; } = new Cropping();
        public bool Thumbnail { get; set; }
        public bool Resized { get; set; }
        public Dimensions Dimensions { get; set; } = new Dimensions();
        public Orientation Orientation { get; set; }
    }

    /// <summary>
    /// The crop rectangle's edges in pixels; a missing Left or Top counts as 0.
    /// </summary>
    public class Cropping
    {
        public int? Left { get; set; }
        public int? Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }
        public int Width => Right - Left.GetValueOrDefault();
        public int Height => Bottom - Top.GetValueOrDefault();
        public bool HasOffset => Left.HasValue || Top.HasValue;
    }

    public class Dimensions
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
