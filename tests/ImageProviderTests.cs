/*
 * Runs the Cloudinary image provider end to end against the file-backed SDK replacement, whose
 * store lives in a temporary folder unique to each test instance. Every test first calls Start,
 * which writes appSettings, runs the start-up module's container configuration, adds an in-memory
 * object cache, makes that container the service locator and registers a fresh provider with the
 * factory. Upload then seeds PNG assets into folders below the "site" root, and the test checks
 * listing, searching, reading, updating, uploading, downloading and URL building. Settings and the
 * locator are process-wide, which is why the assembly turns off test parallelization.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BrivoTra.Episerver.AdaptiveImages.Cloudinary;
using BrivoTra.Episerver.AdaptiveImages.Cloudinary.ImageProvider;
using BrivoTra.Episerver.AdaptiveImages.Core;
using BrivoTra.Episerver.AdaptiveImages.Providers;
using BrivoTra.Episerver.AdaptiveImages.Rendering;
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The provider's jobs on the SDK replacement, over a store in a temporary folder.
    /// </summary>
    public class ImageProviderTests : IDisposable
    {
        /// <summary>
        /// Resource base the provider reports for the default delivery URL: host and port from
        /// Start, then cloud name "demo" and "/image/upload".
        /// </summary>
        private const string Delivery = "http://127.0.0.1:8765/demo/image/upload";
        /// <summary>
        /// Capabilities every option carries when uploads are enabled; with uploads disabled only
        /// List and Search remain, as the end of the first test shows.
        /// </summary>
        private const ImageProviderOptionCapability Uploading = ImageProviderOptionCapability.List | ImageProviderOptionCapability.Search
            | ImageProviderOptionCapability.Post | ImageProviderOptionCapability.Patch;

        /// <summary>
        /// A GUID in "N" format keeps each test instance's store apart, so assets from one test
        /// never show up in another's folder listing.
        /// </summary>
        private readonly string _store = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so a test can resolve the URL builder from the same container that Start
        /// configured.
        /// </summary>
        private ServiceContainer _services;

        public void Dispose()
        {
            // A test that never uploads may leave no folder behind, and Directory.Delete throws on
            // a missing directory; the recursive delete removes every stored asset.
            if (Directory.Exists(_store))
            {
                Directory.Delete(_store, true);
            }
        }

        /// <summary>
        /// Starts the provider as a host does: start-up module, object cache, provider registration.
        /// </summary>
        private CloudinaryImageProvider Start(bool uploadsEnabled = true, string deliveryUrl = "http://127.0.0.1:8765")
        {
            // StorePath and DeliveryUrl point the SDK replacement at this instance's store and at
            // the delivery server; PreserveTransparency "false" keeps the transparency flag out of
            // built URLs.
            TestSupport.SetAppSettings("Cloudinary:CloudName", "demo", "Cloudinary:ApiKey", "key", "Cloudinary:ApiSecret", "secret",
                "Cloudinary:PreserveTransparency", "false", "CloudinaryDotNet:StorePath", _store, "CloudinaryDotNet:DeliveryUrl", deliveryUrl);
            var context = new ServiceConfigurationContext();
            new CloudinaryInitialization().ConfigureContainer(context);
            // Added after the module's own registrations; the provider's caching of options and
            // assets, checked by the Options and Update tests, goes through this cache.
            context.Services.AddSingleton<ISynchronizedObjectInstanceCache>(new MemoryObjectInstanceCache());
            // Replaces whatever locator an earlier test installed, so each Start begins from a new
            // container.
            ServiceLocator.Current = _services = context.Services;
            // "site" is the root folder that the option tree starts from; uploadsEnabled decides
            // whether Post and Patch appear among the capabilities.
            var provider = new CloudinaryImageProvider("demo", "key", "secret", "site", uploadsEnabled);
            // The factory is shared, so the provider is registered again on every start.
            ImageProviderFactory.Instance.Register(provider);
            return provider;
        }

        /// <summary>
        /// Description is always the name plus " alt" and bytes default to a 4×3 PNG; the folder
        /// reaches the provider only through the option passed along.
        /// </summary>
        private static IImageProviderAsset Upload(CloudinaryImageProvider provider, string folder, string name, byte[] bytes = null, params string[] keywords)
        {
            var metadata = new ImageProviderAsset { Name = name, Description = name + " alt", Filename = "image.png", Keywords = keywords };
            return provider.Upload(metadata, new ImageProviderAssetData { Bytes = bytes ?? TestSupport.Png(4, 3) },
                new[] { new CloudinaryImageProviderOption { Folder = folder } });
        }

        [Fact]
        public void Options_BuildFolderTreeWithEverythingEntries()
        {
            var provider = Start();
            Upload(provider, "site/products/shoes", "Shoe");
            Upload(provider, "site/news", "News");

            var options = provider.Options.Cast<CloudinaryImageProviderOption>().ToList();

            // The first entry, "Everything", covers the root folder "site" itself; after it come
            // its subfolders with ids "folder_" plus the path, sorted by name.
            Assert.Equal(new[] { "cloudinary_cloudinary_all", "folder_site/news", "folder_site/products" }, options.Select(o => o.Id));
            Assert.Equal(new[] { "Everything", "news", "products" }, options.Select(o => o.DisplayName));
            Assert.Equal(new[] { "site", "site/news", "site/products" }, options.Select(o => o.Folder));
            // The Everything entry has null Children, while a folder with no subfolders, such as
            // news, has an empty list.
            Assert.Null(options[0].Children);
            Assert.Empty(options[1].Children);
            // products holds its own Everything entry for "site/products" ahead of its subfolder
            // shoes.
            var children = options[2].Children.Cast<CloudinaryImageProviderOption>().ToList();
            Assert.Equal(new[] { "Everything", "shoes" }, children.Select(o => o.DisplayName));
            Assert.Equal(new[] { "site/products", "site/products/shoes" }, children.Select(o => o.Folder));
            Assert.All(options.Concat(children), o => Assert.Equal(Uploading, o.Capabilities));

            // Same store, new provider with uploads off: the root entry keeps only List and
            // Search.
            Assert.Equal(ImageProviderOptionCapability.List | ImageProviderOptionCapability.Search, Start(false).Options[0].Capabilities);
        }

        [Fact]
        public void Options_AreCachedOnlyWhenTheFoldersCouldBeRead()
        {
            var provider = Start();
            // An empty store yields no options, and that empty result is not cached, so the upload
            // just below becomes visible: Everything plus news makes 2.
            Assert.Empty(provider.Options);

            Upload(provider, "site/news", "News");
            Assert.Equal(2, provider.Options.Count);

            Upload(provider, "site/products", "Shoe");
            // Once folders have been read, the list is cached: the products upload does not change
            // the count.
            Assert.Equal(2, provider.Options.Count);
        }

        [Fact]
        public void Search_ListsPagesAndMatchesCriteriaWithinTheFolder()
        {
            var provider = Start();
            // With a page size of 2, the three products split into 2 assets on page 1 and 1 on
            // page 2, and page 3 is empty; "Red news" stays out because it is in another folder.
            provider.SearchResultPageSize = 2;
            var shoe = Upload(provider, "site/products", "Red shoe", null, "footwear");
            Upload(provider, "site/products", "Blue hat");
            Upload(provider, "site/products", "Green scarf");
            Upload(provider, "site/news", "Red news");
            var products = provider.Options.Single(o => o.Id == "folder_site/products");

            // An empty query and a null query both list everything in the folder; the call with no
            // page argument returns the first page.
            var firstPage = provider.Search("", new[] { products }).ToList();
            var secondPage = provider.Search(null, new[] { products }, 2).ToList();
            Assert.Equal(2, firstPage.Count);
            Assert.Single(secondPage);
            Assert.Empty(firstPage.Select(a => a.Id).Intersect(secondPage.Select(a => a.Id)));
            Assert.Empty(provider.Search(null, new[] { products }, 3));

            // Upper-case "RED" still matches, and "footwear" comes from the keywords, so matching
            // uses both name and tags regardless of case.
            var found = Assert.Single(provider.Search("RED footwear", new[] { products }));
            Assert.Equal(shoe.Id, found.Id);
            Assert.Equal("Red shoe", found.Name);
            Assert.Equal("Red shoe alt", found.Description);
            Assert.Equal(new[] { "footwear" }, found.Keywords);
            Assert.Equal(4, found.Width);
            // The thumbnail is the resource base, then "/w_150/", then the asset id.
            Assert.Equal(Delivery + "/w_150/" + shoe.Id, found.Thumbnail);
        }

        [Fact]
        public void Search_RejectsMissingForeignAndUnlistableOptions()
        {
            var provider = Start();

            // No options gives ArgumentException; an option that is not a Cloudinary option, or
            // one without List, gives NotSupportedException, even for the blank query " ".
            Assert.Throws<ArgumentException>(() => provider.Search("a"));
            Assert.Throws<NotSupportedException>(() => provider.Search("a", new[] { new ImageProviderOption() }));
            var searchOnly = new CloudinaryImageProviderOption { Folder = "site", Capabilities = ImageProviderOptionCapability.Search };
            Assert.Throws<NotSupportedException>(() => provider.Search(" ", new[] { searchOnly }));
        }

        [Fact]
        public void Get_ReadsMetadataAndSize_UnknownIdThrows()
        {
            var provider = Start();
            var bytes = TestSupport.Png(5, 7);
            var uploaded = Upload(provider, "site", "Cat", bytes, "pets", "cats");

            var asset = provider.Get(uploaded.Id);

            Assert.Equal("Cat", asset.Name);
            Assert.Equal("Cat alt", asset.Description);
            Assert.Equal(new[] { "pets", "cats" }, asset.Keywords);
            // Width and height come from the stored PNG, 5×7, and the file size from its byte
            // length.
            Assert.Equal(new[] { 5, 7 }, new[] { asset.Width, asset.Height });
            Assert.Equal(bytes.Length, asset.Filesize);
            // The filename is the last segment of the id plus the ".png" extension of the upload.
            Assert.Equal(Path.GetFileName(uploaded.Id) + ".png", asset.Filename);
            // An unknown id raises the provider's exception, while an empty id fails earlier as a
            // null argument.
            Assert.Throws<ImageProviderException>(() => provider.Get("site/missing"));
            Assert.Throws<ArgumentNullException>(() => provider.Get(""));
        }

        [Fact]
        public void Update_ReplacesTagsAndContext_PastTheCachedAsset()
        {
            var provider = Start();
            var id = Upload(provider, "site", "Old", null, "old", "stale").Id;
            // Reading first puts the asset in the cache; Update must still return the new values.
            provider.Get(id);

            var updated = provider.Update(new ImageProviderAsset { Id = id, Name = "New", Description = "New alt", Keywords = new[] { "fresh" } });

            Assert.Equal("New", updated.Name);
            Assert.Equal("New alt", updated.Description);
            Assert.Equal(new[] { "fresh" }, updated.Keywords);
            // Updating with no keywords clears the stored tags instead of keeping "fresh".
            Assert.Empty(provider.Update(new ImageProviderAsset { Id = id }).Keywords);
        }

        [Fact]
        public void Upload_StoresInTheOptionsFolder_ForeignOrMissingOptionThrows()
        {
            var provider = Start();
            var bytes = TestSupport.Png(6, 2);

            var asset = Upload(provider, "site/products", "Shoe", bytes, "a", "b");

            // Ids are the option's folder, then a slash, then a generated name.
            Assert.StartsWith("site/products/", asset.Id);
            Assert.Equal(new[] { 6, 2 }, new[] { asset.Width, asset.Height });
            Assert.Equal(bytes.Length, asset.Filesize);
            Assert.Equal(new[] { "Shoe", "Shoe alt" }, new[] { asset.Name, asset.Description });
            Assert.Equal(new[] { "a", "b" }, asset.Keywords);
            var metadata = new ImageProviderAsset { Filename = "a.png" };
            var payload = new ImageProviderAssetData { Bytes = bytes };
            // A plain option is rejected, and so is an upload with no option at all.
            Assert.Throws<NotSupportedException>(() => provider.Upload(metadata, payload, new[] { new ImageProviderOption() }));
            Assert.Throws<ArgumentException>(() => provider.Upload(metadata, payload));
        }

        [Fact]
        public async Task Download_FetchesTheUploadedBytesFromTheDeliveryServer()
        {
            // Binding to port 0 and stopping at once obtains a free loopback port to hand to both
            // the provider's delivery URL and the HTTP listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var provider = Start(deliveryUrl: $"http://127.0.0.1:{port}");
            var bytes = TestSupport.Png(3, 3);
            var id = Upload(provider, "site", "Dot", bytes).Id;

            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // GetContext blocks until a request arrives, so the single request is served on a
                // background task; the served file sits at the request path relative to the store.
                var serving = Task.Run(() =>
                {
                    var context = server.GetContext();
                    var file = File.ReadAllBytes(Path.Combine(_store, context.Request.Url.AbsolutePath.TrimStart('/')));
                    context.Response.OutputStream.Write(file, 0, file.Length);
                    context.Response.Close();
                });

                Assert.Equal(bytes, provider.Download(id).Bytes);
                // Awaiting surfaces any exception the serving task threw.
                await serving;
            }
        }

        [Fact]
        public void GetResourceUrl_GivesTheDeliveryBaseOrTheAssetsUrl()
        {
            var provider = Start();

            // With no id the base is returned; with an id, "/" and the id are appended.
            Assert.Equal(Delivery, provider.GetResourceUrl());
            Assert.Equal(Delivery + "/site/a", provider.GetResourceUrl("site/a"));
        }

        [Fact]
        public void UrlBuilder_ForCloudinaryImages_UsesTheProvidersResourceUrl()
        {
            var provider = Start();
            // For an asset of this provider, the builder puts the id straight after the provider's
            // resource URL, with no provider or filename segments, and quality 70 becomes q_70.
            var asset = provider.Get(Upload(provider, "site", "Dot").Id);
            var renderSettings = new ImageRenderSettings { Image = asset, Quality = 70 };

            Assert.Equal(Delivery + "/f_auto,dpr_auto,q_70/" + asset.Id,
                _services.GetInstance<IAdaptiveImageUrlBuilder>().GetImageUrl(renderSettings));
        }
    }
}
