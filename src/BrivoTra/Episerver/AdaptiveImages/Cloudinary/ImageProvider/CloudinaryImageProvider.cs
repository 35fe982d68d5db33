/*
 * Connects the image picker to a Cloudinary account. Folders become a tree of selectable options,
 * and searches and single lookups become Cloudinary API calls. Each asset's caption and alt
 * context and its tags map onto Name, Description and Keywords. Options, single assets and search
 * pages are kept in the synchronized object cache under keys that include the provider Name:
 * options and assets for 60 minutes sliding, search pages for 5. Search and Upload take their
 * target folder from the last option passed in, which must be a CloudinaryImageProviderOption like
 * those the Options tree builds. Update rewrites tags and context, then reads the asset back
 * through Get.
 */
using CloudinaryDotNet;
using CloudinaryDotNet.Actions;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Localization;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using BrivoTra.Episerver.AdaptiveImages.Configuration;
using BrivoTra.Episerver.AdaptiveImages.Helpers;
using BrivoTra.Episerver.AdaptiveImages.Providers;

namespace BrivoTra.Episerver.AdaptiveImages.Cloudinary.ImageProvider
{
    public class CloudinaryImageProvider : IImageProvider
    {
        /// <summary>
        /// One HttpClient, reused by every Download call to fetch image bytes from the resource's
        /// secure URL.
        /// </summary>
        private readonly HttpClient _client;

        /// <summary>
        /// Cloudinary folder path whose subfolders Options lists; the constructor sets it once and
        /// rejects a blank value.
        /// </summary>
        private readonly string _rootFolder;

        private readonly CloudinaryDotNet.Cloudinary _cloudinary;

        private ILogger _logger = LogManager.GetLogger(typeof(CloudinaryImageProvider));
        /// <summary>
        /// Shared cache for option trees, assets and search pages; every key includes Name, so
        /// providers with different names keep separate entries.
        /// </summary>
        private ISynchronizedObjectInstanceCache _cache = ServiceLocator.Current.GetInstance<ISynchronizedObjectInstanceCache>();
        private LocalizationService _localization = LocalizationService.Current;

        public bool UploadsEnabled { get; set; }
        /// <summary>
        /// Copied into each folder option that GetFolderProviderOption builds; Search reads the
        /// size from that option and uses AddonSettings.MaxSearchResultSize when the option has
        /// none.
        /// </summary>
        public int SearchResultPageSize { get; set; } = 20;

        public string DisplayName { get; set; }
        public string Name { get; set; }
        public string RootFolder
        {
            get
            {
                return _rootFolder;
            }
        }
        /// <summary>
        /// Tells the picker which asset fields this provider fills: Id is the Cloudinary public ID,
        /// Keywords the tags, Name the caption context value and Description the alt context value.
        /// </summary>
        public ImageProviderMetaDataProperty MetadataProperties
        {
            get
            {
                return
                    ImageProviderMetaDataProperty.Id |
                    ImageProviderMetaDataProperty.Keywords |
                    ImageProviderMetaDataProperty.Name |
                    ImageProviderMetaDataProperty.Description;
            }
        }
        /// <summary>
        /// Builds the folder option tree shown to editors and caches it for 60 minutes sliding per
        /// provider Name; a cache hit skips every Cloudinary call.
        /// </summary>
        public IList<IImageProviderOption> Options
        {
            get
            {
                string cacheKey = "cloudinary_options_" + Name;

                /*
	            Lookup option in cache.
	            */
                var cachedOptions = _cache.Get(cacheKey) as IList<IImageProviderOption>;
                if (cachedOptions != null)
                {
                    return cachedOptions;
                }

                /* 
                 * Retrive option from Cloudinary if not found in cache.
                 */
                _logger.Debug("Refreshing folders for Cloudinary image provider...");
                var options = new List<IImageProviderOption>();
                try
                {
                    var rootFolders = this._cloudinary.SubFolders(this.RootFolder).Folders;
                    // The first entry covers the whole root folder with no children, because
                    // ignoreSubfolders is true; each top-level folder after it gets its own option
                    // with nested subfolder options built recursively.
                    options.Add(GetFolderProviderOption("cloudinary_" + this.Name + "_all", this.RootFolder, this._localization.GetString("/cloudinaryDam/options/everything"), true));

                    foreach (var folder in rootFolders)
                    {
                        // A folder at path "products" gets the id "folder_products".
                        options.Add(GetFolderProviderOption("folder_" + folder.Path, folder.Path, folder.Name));
                    }

                    // The list is cached only after every folder option has been built without
                    // error.
                    _cache.Insert(cacheKey, options, new CacheEvictionPolicy(TimeSpan.FromMinutes(60), CacheTimeoutType.Sliding));
                }
                catch (Exception x)
                {
                    // On failure the error is logged and the options built so far are returned
                    // without being cached, so the next read asks Cloudinary again.
                    _logger.Error("Failed to retrieve folders from Cloudinary", x);
                }
                return options;
            }
        }

        /// <summary>
        /// Blank credentials or a blank root folder make construction fail; Name is set to
        /// "cloudinary", which goes into the cache keys and the root option id.
        /// </summary>
        public CloudinaryImageProvider(string cloudName, string apiKey, string apiSecret, string rootFolder, bool uploadsEnabled = true)
        {
            if (string.IsNullOrWhiteSpace(cloudName) || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecret))
            {
                throw new ArgumentException("Missing cloud or API settings");
            }

            if (string.IsNullOrWhiteSpace(rootFolder))
            {
                throw new ArgumentNullException("rootFolder", "No root folder specified");
            }

            this.Name = "cloudinary";
            this.DisplayName = "Cloudinary";
            this.UploadsEnabled = uploadsEnabled;
            this._rootFolder = rootFolder;
            this._cloudinary = new CloudinaryDotNet.Cloudinary(new Account(cloudName, apiKey, apiSecret));
            this._client = new HttpClient();
        }

        /// <summary>
        /// Looks up the resource to get its HTTPS URL, then blocks on the HTTP download through
        /// AsyncUtil.RunSync; the downloaded bytes are not cached.
        /// </summary>
        public IImageProviderAssetData Download(string id)
        {
            var resource = this._cloudinary.GetResource(id);
            var bytes = AsyncUtil.RunSync(() => this._client.GetByteArrayAsync(resource.SecureUrl));
            return new ImageProviderAssetData { Bytes = bytes, MimeType = System.Web.MimeMapping.GetMimeMapping(resource.SecureUrl) };
        }

        public IImageProviderAsset Get(string id)
        {
            return Get(id, false);
        }

        /// <summary>
        /// When ignoreCache is false, a cached asset is returned before any other check; otherwise
        /// Cloudinary is queried and the result is cached for 60 minutes sliding under the same
        /// key.
        /// </summary>
        public IImageProviderAsset Get(string id, bool ignoreCache)
        {
            string cacheKey = "cloudinary_asset_" + Name + "_" + id;
            if (!ignoreCache)
            {
                var cachedAsset = _cache.Get(cacheKey) as ImageProviderAsset;
                if (cachedAsset != null)
                {
                    return cachedAsset;
                }
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentNullException("id", "Image ID not specified");
            }

            var resource = this._cloudinary.GetResource(id);
            // A response whose PublicId is blank counts as not found.
            if (string.IsNullOrWhiteSpace(resource.PublicId))
            {
                throw new ImageProviderException(this, $"Image with ID '{id}' could not be found");
            }

            // The file name is the last segment of the public ID plus the format: "products/shoe"
            // with format "jpg" gives "shoe.jpg".
            string filename = Path.GetFileName(resource.PublicId);
            if (!string.IsNullOrWhiteSpace(resource.Format))
            {
                filename += "." + resource.Format;
            }

            // Caption and alt are read from the custom section of the resource context; either is
            // null when that section or key is absent.
            var asset = new ImageProviderAsset
            {
                Id = resource.PublicId,
                Provider = this.Name,
                Name = resource.Context?["custom"]?.Value<string>("caption"),
                Description = resource.Context?["custom"]?.Value<string>("alt"),
                Filename = filename,
                Keywords = resource.Tags,
                Width = resource.Width,
                Height = resource.Height,
                Filesize = resource.Bytes,
                Thumbnail = CreateThumbnailUrl(resource.PublicId)
            };
            _cache.Insert(cacheKey, asset, new CacheEvictionPolicy(TimeSpan.FromMinutes(60), CacheTimeoutType.Sliding));

            return asset;
        }

        /// <summary>
        /// Builds an HTTPS delivery URL for uploaded images; without an id, the URL carries no
        /// public ID.
        /// </summary>
        public string GetResourceUrl(string id = null)
        {
            return id == null ? this._cloudinary.Api.UrlImgUp.Secure(true).BuildUrl() : this._cloudinary.Api.UrlImgUp.Secure(true).BuildUrl(id);
        }

        public IEnumerable<IImageProviderAsset> Search(string criteria, IEnumerable<IImageProviderOption> options = null, int? searchResultPage = null)
        {
            // Only the last option in the sequence is used, and it must be a
            // CloudinaryImageProviderOption so that its Folder can limit the query.
            var searchOption = options?.LastOrDefault() as ImageProviderOption;
            if (searchOption == null)
            {
                throw new ArgumentException("No provider option specified");
            }

            var option = searchOption as CloudinaryImageProviderOption;
            if (option == null)
            {
                throw new NotSupportedException("Provider option must be of type CloudinaryImageProviderOption");
            }

            // Blank criteria means listing the whole folder, which the option must allow through
            // its List capability.
            if (string.IsNullOrWhiteSpace(criteria) && !option.Capabilities.HasFlag(ImageProviderOptionCapability.List))
            {
                throw new NotSupportedException("Provider option does not support listing results without criteria");
            }

            /*
            Lookup search query in cache.
            */
            string cacheKey = $"cloudinary_search_{Name}_{option.Id}_{criteria}_{searchResultPage}";
            // The key covers provider, option, criteria and page, so each page of each query is
            // cached on its own for 5 minutes sliding.
            var cachedResults = _cache.Get(cacheKey) as IEnumerable<IImageProviderAsset>;
            if (cachedResults != null)
            {
                return cachedResults;
            }

            string expression = $"folder:\"{option.Folder}/*\"";
            if (!string.IsNullOrWhiteSpace(criteria))
            {
                expression = $"{criteria} AND {expression}";
            }

            int pageSize = option.SearchResultPageSize ?? AddonSettings.MaxSearchResultSize;
            // A missing page number is treated as page 1.
            searchResultPage = searchResultPage ?? 1;

            // Every page up to the requested one is fetched: page 3 with page size 20 needs the
            // first 60 results.
            int desiredResultCount = (int)searchResultPage * pageSize;

            /* 
             * Search result are returned by Cloudinary in pages.
             * To avoid having to query Cloudinary a lot (which is expensive) we get
             * enough results at the start to satisfy the Episerver search.
             */
            var searchResult = this._cloudinary.Search()
                .Expression(expression)
                .WithField("context")
                .WithField("tags")
                .MaxResults(desiredResultCount)
                .Execute();

            var resources = searchResult.Resources;
            // Further requests follow the cursor, fetching page-size batches (20 in the example)
            // until 60 results are gathered or Cloudinary returns no next cursor.
            while (!string.IsNullOrWhiteSpace(searchResult.NextCursor) && resources.Count < desiredResultCount)
            {
                searchResult = this._cloudinary.Search()
                    .Expression(expression)
                    .WithField("context")
                    .WithField("tags")
                    .NextCursor(searchResult.NextCursor)
                    .MaxResults(pageSize)
                    .Execute();
                resources.AddRange(searchResult.Resources);
            }

            /*
            Pick out interested part from result set. Whatever is left will be cached and used for future lookups.
            */
            if (searchResultPage > 1)
            {
                // For page 3 with size 20, the first 40 results are skipped and at most the next
                // 20 are kept; a page past the last result is empty.
                int itemsToSkip = ((int)searchResultPage - 1) * pageSize;
                if (itemsToSkip <= resources.Count)
                {
                    resources = resources.Skip(itemsToSkip).ToList();
                    if (resources.Count > pageSize)
                    {
                        resources = resources.Take(pageSize).ToList();
                    }
                }
                else
                {
                    resources.Clear();
                }
            }

            // In search results, caption and alt sit directly in Context, whereas Get reads them
            // under the custom section.
            var assets = resources.Select(x => new ImageProviderAsset
            {
                Id = x.PublicId,
                Provider = this.Name,
                Name = (x.Context?.ContainsKey("caption") ?? false) ? x.Context["caption"] : null,
                Description = (x.Context?.ContainsKey("alt") ?? false) ? x.Context["alt"] : null,
                Keywords = x.Tags,
                Filename = x.FileName,
                Width = x.Width,
                Height = x.Height,
                Filesize = x.Bytes,
                Thumbnail = CreateThumbnailUrl(x.PublicId)
            });

            _cache.Insert(cacheKey, assets, new CacheEvictionPolicy(TimeSpan.FromMinutes(5), CacheTimeoutType.Sliding));

            return assets;
        }

        /// <summary>
        /// Replaces all editable metadata: every tag is removed, then each keyword is added with
        /// its own Tag call, then all context is cleared and only alt and caption are written. A
        /// null Keywords leaves the asset with no tags, and options are ignored.
        /// </summary>
        public IImageProviderAsset Update(IImageProviderAsset metadata, IEnumerable<IImageProviderOption> options = null)
        {
            var publicIdList = new List<string> { metadata.Id };
            this._cloudinary.Tag(new TagParams
            {
                PublicIds = publicIdList,
                Command = TagCommand.RemoveAll
            });
            foreach (var keyword in metadata.Keywords ?? Enumerable.Empty<string>())
            {
                this._cloudinary.Tag(new TagParams
                {
                    Tag = keyword,
                    PublicIds = publicIdList,
                    Command = TagCommand.Add
                });
            }

            this._cloudinary.Context(new ContextParams
            {
                PublicIds = publicIdList,
                Command = ContextCommand.RemoveAll
            });
            this._cloudinary.Context(new ContextParams
            {
                ContextDict = new StringDictionary(new[] { "alt=" + metadata.Description, "caption=" + metadata.Name }),
                PublicIds = publicIdList
            });

            // Reads the asset back through Get, past the cache so that the new metadata shows,
            // so that the returned asset includes a thumbnail URL.
            return Get(publicIdList.First(), true); /* Image thumbnail not available in upload result. */
        }

        /// <summary>
        /// Uploads the bytes into the folder of the last option, storing Description and Name as
        /// alt and caption context and Keywords as comma-joined tags; an empty or null keyword list
        /// sends no tags.
        /// </summary>
        public IImageProviderAsset Upload(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption> options = null)
        {
            var option = options?.LastOrDefault();
            if (option == null)
            {
                throw new ArgumentException("No provider option specified");
            }

            var providerOption = option as CloudinaryImageProviderOption;
            if (providerOption == null)
            {
                throw new NotSupportedException("Provider option must be of type CloudinaryImageProviderOption");
            }

            // With UseFilename false, Cloudinary assigns the public ID rather than deriving it
            // from metadata.Filename.
            var uploadParams = new ImageUploadParams
            {
                Folder = providerOption.Folder,
                Context = new StringDictionary
                {
                    new KeyValuePair<string, string>("alt", metadata.Description),
                    new KeyValuePair<string, string>("caption", metadata.Name)
                },
                File = new FileDescription(metadata.Filename, new MemoryStream(payload.Bytes)),
                UseFilename = false,
                Tags = metadata.Keywords?.Any() ?? false ? string.Join(",", metadata.Keywords) : null
            };
            var result = this._cloudinary.Upload(uploadParams);
            // Filename is the last segment of the public ID with no format extension, and unlike
            // Get no Thumbnail is set.
            return new ImageProviderAsset
            {
                Id = result.PublicId,
                Provider = this.Name,
                Filename = Path.GetFileName(result.PublicId),
                Name = result.Context?.Value<string>("caption"),
                Description = result.Context?.Value<string>("alt"),
                Keywords = result.Tags,
                Width = result.Width,
                Height = result.Height,
                Filesize = result.Bytes
            };
        }

        /// <summary>
        /// Thumbnail URLs apply a transformation that scales the image to a width of 150 pixels.
        /// </summary>
        private string CreateThumbnailUrl(string publicId)
        {
            return this._cloudinary.Api.UrlImgUp.Transform(new Transformation().Width(150)).BuildUrl(publicId);
        }



        /// <summary>
        /// Builds one folder option that always has List and Search, plus Post and Patch when
        /// uploads are enabled. Unless ignoreSubfolders is set, it recurses into each subfolder.
        /// When any subfolders exist, it puts first an "everything" option that lists this folder
        /// itself without children.
        /// </summary>
        private ImageProviderOption GetFolderProviderOption(string id, string folderPath, string displayName, bool ignoreSubfolders = false)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                throw new ArgumentNullException("folderPath", "No folder path specified");
            }

            var subFolders = this._cloudinary.SubFolders(folderPath);

            ImageProviderOptionCapability capabilities = ImageProviderOptionCapability.List /* Always add list */
                | ImageProviderOptionCapability.Search; /* Always add search */
            if (this.UploadsEnabled)
            {
                capabilities |= ImageProviderOptionCapability.Post | ImageProviderOptionCapability.Patch;
            }

            var result = new CloudinaryImageProviderOption
            {
                Id = id,
                Folder = folderPath,
                DisplayName = displayName,
                SearchResultPageSize = SearchResultPageSize,
                Capabilities = capabilities
            };

            if (!ignoreSubfolders)
            {
                // A child id is the parent id, an underscore, and the child path with any
                // occurrence of the parent id removed. For parent "folder_products" and child path
                // "products/shoes", that gives "folder_products_products/shoes". Each call to this
                // method makes its own SubFolders request.
                var subFolderOptions = subFolders.Folders.Select(x => GetFolderProviderOption(id + "_" + x.Path.Replace(id, ""), x.Path, x.Name)).Cast<IImageProviderOption>().ToList();
                if (subFolderOptions.Any())
                {
                    /* Add all option */
                    subFolderOptions.Insert(0, GetFolderProviderOption(id + "__all", folderPath, _localization.GetString("/cloudinaryDam/options/everything"), true));
                }

                result.Children = subFolderOptions;
            }

            return result;
        }
    }
}
