/*
 * Working replacement for Cloudinary's .NET SDK and service, which no registry serves and these
 * machines cannot reach: only the members the image provider calls, over a local folder that stands
 * in for the account. The folder is the appSetting "CloudinaryDotNet:StorePath". An asset's bytes
 * lie at STORE/CLOUD/image/upload/PUBLICID.FORMAT and its metadata in STORE/CLOUD/resources.json,
 * so a static file server over STORE, whose URL is the appSetting "CloudinaryDotNet:DeliveryUrl",
 * serves every asset at its SecureUrl.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CloudinaryDotNet.Actions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudinaryDotNet
{
    public class Account
    {
        public Account(string cloud, string apiKey, string apiSecret)
        {
            Cloud = cloud;
            ApiKey = apiKey;
            ApiSecret = apiSecret;
        }

        public string Cloud { get; }
        public string ApiKey { get; }
        public string ApiSecret { get; }
    }

    public class Cloudinary
    {
        private readonly string _indexFile;
        private readonly string _uploadFolder;

        public Cloudinary(Account account)
        {
            // The real SDK's constructor reads no appSettings and touches no disk; this one throws
            // unless both CloudinaryDotNet:StorePath and CloudinaryDotNet:DeliveryUrl are set.
            var accountFolder = Path.Combine(ConfigurationManager.AppSettings["CloudinaryDotNet:StorePath"], account.Cloud);
            _indexFile = Path.Combine(accountFolder, "resources.json");
            _uploadFolder = Path.Combine(accountFolder, "image", "upload");
            Api = new Api(ConfigurationManager.AppSettings["CloudinaryDotNet:DeliveryUrl"].TrimEnd('/') + "/" + account.Cloud + "/image/upload");
        }

        public Api Api { get; }

        /// <summary>
        /// The real SDK posts the file to Cloudinary's upload API; here the bytes are decoded
        /// locally for width, height and format, written under the store folder, and appended to
        /// resources.json.
        /// </summary>
        public ImageUploadResult Upload(ImageUploadParams parameters)
        {
            var bytes = new MemoryStream();
            parameters.File.Stream.CopyTo(bytes);
            var resource = new StoredResource { Bytes = bytes.Length, Context = parameters.Context ?? new StringDictionary() };
            using (var image = Image.FromStream(bytes))
            {
                resource.Width = image.Width;
                resource.Height = image.Height;
                // The decoder's first extension: "*.JPG;*.JPEG;..." gives "jpg".
                resource.Format = ImageCodecInfo.GetImageDecoders().First(c => c.FormatID == image.RawFormat.Guid)
                    .FilenameExtension.Split(';')[0].TrimStart('*', '.').ToLower();
            }

            var name = parameters.UseFilename ? Path.GetFileNameWithoutExtension(parameters.File.FileName) + "_" : "";
            // The real service, when asked to use the filename, appends a short random suffix;
            // here the suffix is the first 20 hex digits of a new GUID, joined by "_".
            resource.PublicId = (string.IsNullOrEmpty(parameters.Folder) ? "" : parameters.Folder + "/") + name + Guid.NewGuid().ToString("N").Substring(0, 20);
            resource.Tags = parameters.Tags?.Split(',').Select(t => t.Trim()).ToList() ?? new List<string>();

            var file = Path.Combine(_uploadFolder, resource.PublicId + "." + resource.Format);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes.ToArray());
            Save(Load().Concat(new[] { resource }).ToList());

            return new ImageUploadResult
            {
                PublicId = resource.PublicId,
                Context = JObject.FromObject(resource.Context),
                Tags = resource.Tags.ToArray(),
                Width = resource.Width,
                Height = resource.Height,
                Bytes = resource.Bytes
            };
        }

        /// <summary>
        /// An unknown id gives a result with no PublicId.
        /// </summary>
        public GetResourceResult GetResource(string publicId)
        {
            var resource = Load().FirstOrDefault(r => r.PublicId == publicId);
            if (resource == null)
            {
                return new GetResourceResult();
            }

            // The real service's secure_url is an https address that carries a version segment;
            // this one is the configured delivery base plus PUBLICID.FORMAT, with no version.
            return new GetResourceResult
            {
                PublicId = resource.PublicId,
                Format = resource.Format,
                Context = new JObject(new JProperty("custom", JObject.FromObject(resource.Context))),
                Tags = resource.Tags.ToArray(),
                Width = resource.Width,
                Height = resource.Height,
                Bytes = resource.Bytes,
                SecureUrl = Api.UrlImgUp.BuildUrl(resource.PublicId + "." + resource.Format)
            };
        }

        /// <summary>
        /// Lists the direct sub-folders of a folder in the store; a folder that does not exist throws.
        /// </summary>
        public GetFoldersResult SubFolders(string folder)
        {
            return new GetFoldersResult
            {
                Folders = Directory.GetDirectories(Path.Combine(_uploadFolder, folder))
                    .Select(Path.GetFileName)
                    .OrderBy(name => name)
                    .Select(name => new Folder { Name = name, Path = folder + "/" + name })
                    .ToList()
            };
        }

        public Search Search()
        {
            return new Search(this);
        }

        public void Tag(TagParams parameters)
        {
            Change(parameters.PublicIds, r =>
            {
                if (parameters.Command == TagCommand.RemoveAll)
                {
                    r.Tags.Clear();
                }
                else if (!r.Tags.Contains(parameters.Tag))
                {
                    r.Tags.Add(parameters.Tag);
                }
            });
        }

        public void Context(ContextParams parameters)
        {
            Change(parameters.PublicIds, r =>
            {
                if (parameters.Command == ContextCommand.RemoveAll)
                {
                    r.Context.Clear();
                }
                else
                {
                    foreach (var pair in parameters.ContextDict)
                    {
                        r.Context[pair.Key] = pair.Value;
                    }
                }
            });
        }

        internal List<StoredResource> Load()
        {
            return File.Exists(_indexFile)
                ? JsonConvert.DeserializeObject<List<StoredResource>>(File.ReadAllText(_indexFile))
                : new List<StoredResource>();
        }

        private void Save(List<StoredResource> resources)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_indexFile));
            File.WriteAllText(_indexFile, JsonConvert.SerializeObject(resources, Formatting.Indented));
        }

        private void Change(List<string> publicIds, Action<StoredResource> change)
        {
            var resources = Load();
            foreach (var resource in resources.Where(r => publicIds.Contains(r.PublicId)))
            {
                change(resource);
            }

            Save(resources);
        }
    }

    internal class StoredResource
    {
        public string PublicId { get; set; }
        public string Format { get; set; }
        public List<string> Tags { get; set; }
        public Dictionary<string, string> Context { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Bytes { get; set; }

        /// <summary>
        /// A search term matches when the public id, a tag or a context value holds it, in any case.
        /// </summary>
        public bool Matches(string term)
        {
            return new[] { PublicId }.Concat(Tags).Concat(Context.Values)
                .Any(text => text?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    /// <summary>
    /// Evaluates the two expressions the provider builds: folder:"F/*" and TERMS AND folder:"F/*".
    /// The cursor is the number of assets already returned.
    /// </summary>
    public class Search
    {
        private readonly Cloudinary _cloudinary;
        private readonly List<string> _fields = new List<string>();
        private string _expression;
        private string _cursor;
        private int _maxResults = 50;

        internal Search(Cloudinary cloudinary)
        {
            _cloudinary = cloudinary;
        }

        public Search Expression(string value)
        {
            _expression = value;
            return this;
        }

        public Search WithField(string field)
        {
            _fields.Add(field);
            return this;
        }

        public Search MaxResults(int value)
        {
            _maxResults = value;
            return this;
        }

        public Search NextCursor(string value)
        {
            _cursor = value;
            return this;
        }

        public SearchResult Execute()
        {
            // The real Search API accepts a full query language; this accepts only the two forms,
            // and any other expression throws NotSupportedException. Each space-separated term
            // must occur, in any case, within the public id, a tag or a context value.
            var match = Regex.Match(_expression, "^(?:(.*) AND )?folder:\"(.*)/\\*\"$");
            if (!match.Success)
            {
                throw new NotSupportedException("Unsupported search expression: " + _expression);
            }

            var terms = match.Groups[1].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var found = _cloudinary.Load()
                .Where(r => r.PublicId.StartsWith(match.Groups[2].Value + "/") && terms.All(r.Matches))
                .ToList();
            var offset = _cursor == null ? 0 : int.Parse(_cursor);

            return new SearchResult
            {
                Resources = found.Skip(offset).Take(_maxResults).Select(r => new SearchResource
                {
                    PublicId = r.PublicId,
                    FileName = Path.GetFileName(r.PublicId),
                    Context = _fields.Contains("context") ? r.Context : null,
                    Tags = _fields.Contains("tags") ? r.Tags.ToArray() : null,
                    Width = r.Width,
                    Height = r.Height,
                    Bytes = r.Bytes
                }).ToList(),
                NextCursor = offset + _maxResults < found.Count ? (offset + _maxResults).ToString() : null
            };
        }
    }

    public class Api
    {
        internal Api(string deliveryUrl)
        {
            UrlImgUp = new Url(deliveryUrl, null);
        }

        public Url UrlImgUp { get; }
    }

    /// <summary>
    /// Delivery URLs on the configured base: the base alone, or base/[TRANSFORMATION/]SOURCE.
    /// </summary>
    public class Url
    {
        private readonly string _baseUrl;
        private readonly Transformation _transformation;

        internal Url(string baseUrl, Transformation transformation)
        {
            _baseUrl = baseUrl;
            _transformation = transformation;
        }

        /// <summary>
        /// The configured delivery base is kept as it is: the loopback file server speaks plain HTTP.
        /// </summary>
        public Url Secure(bool secure)
        {
            return this;
        }

        public Url Transform(Transformation transformation)
        {
            return new Url(_baseUrl, transformation);
        }

        public string BuildUrl(string source = null)
        {
            return source == null ? _baseUrl : _baseUrl + "/" + (_transformation == null ? "" : _transformation + "/") + source;
        }
    }

    public class Transformation
    {
        private readonly List<string> _parameters = new List<string>();

        public Transformation Width(object width)
        {
            _parameters.Add("w_" + width);
            return this;
        }

        public override string ToString()
        {
            return string.Join(",", _parameters);
        }
    }

    public class FileDescription
    {
        public FileDescription(string fileName, Stream stream)
        {
            FileName = fileName;
            Stream = stream;
        }

        public string FileName { get; }
        public Stream Stream { get; }
    }

    /// <summary>
    /// Pairs given as "key=value" strings or added as KeyValuePairs.
    /// </summary>
    public class StringDictionary : Dictionary<string, string>
    {
        public StringDictionary(params string[] keyValuePairs)
        {
            foreach (var pair in keyValuePairs.Select(p => p.Split(new[] { '=' }, 2)))
            {
                this[pair[0]] = pair[1];
            }
        }

        public void Add(KeyValuePair<string, string> pair)
        {
            this[pair.Key] = pair.Value;
        }
    }
}

namespace CloudinaryDotNet.Actions
{
    public class ImageUploadParams
    {
        public string Folder { get; set; }
        public StringDictionary Context { get; set; }
        public FileDescription File { get; set; }
        public bool UseFilename { get; set; }
        public string Tags { get; set; }
    }

    public class ImageUploadResult
    {
        public string PublicId { get; set; }
        public JToken Context { get; set; }
        public string[] Tags { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Bytes { get; set; }
    }

    public class GetResourceResult
    {
        public string PublicId { get; set; }
        public string Format { get; set; }
        public JToken Context { get; set; }
        public string[] Tags { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Bytes { get; set; }
        public string SecureUrl { get; set; }
    }

    public class GetFoldersResult
    {
        public List<Folder> Folders { get; set; }
    }

    public class Folder
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }

    public class SearchResult
    {
        public List<SearchResource> Resources { get; set; }
        public string NextCursor { get; set; }
    }

    public class SearchResource
    {
        public string PublicId { get; set; }
        public string FileName { get; set; }
        public Dictionary<string, string> Context { get; set; }
        public string[] Tags { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Bytes { get; set; }
    }

    public enum TagCommand
    {
        Add,
        RemoveAll
    }

    public class TagParams
    {
        public List<string> PublicIds { get; set; }
        public string Tag { get; set; }
        public TagCommand Command { get; set; }
    }

    public enum ContextCommand
    {
        Add,
        RemoveAll
    }

    public class ContextParams
    {
        public List<string> PublicIds { get; set; }
        public StringDictionary ContextDict { get; set; }
        public ContextCommand Command { get; set; }
    }
}
