/*
 * Example host: does at start what the CMS and the base add-on do (runs the initialization modules,
 * registers the framework services, creates and registers the Cloudinary provider), then runs the
 * job that the verb names and prints what came back. Settings come from App.config.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using BrivoTra.Episerver.AdaptiveImages.Cloudinary;
using BrivoTra.Episerver.AdaptiveImages.Cloudinary.ImageProvider;
using BrivoTra.Episerver.AdaptiveImages.Core;
using BrivoTra.Episerver.AdaptiveImages.Initialization;
using BrivoTra.Episerver.AdaptiveImages.Providers;
using BrivoTra.Episerver.AdaptiveImages.Rendering;
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;

namespace Example
{
    /// <summary>
    /// Wires up the CMS-like services, registers one Cloudinary provider, then hands control to
    /// Run; every path ends in one of three exit codes.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed to standard error whenever Run returns false, which covers an unknown verb, no
        /// verb at all, or too few arguments for the verb.
        /// </summary>
        private const string Usage = @"usage: Example.exe VERB [ARGUMENTS]
  options
  search [CRITERIA] [PAGE] [FOLDER]
  get ID
  upload FILE FOLDER NAME DESCRIPTION [KEYWORDS]
  update ID NAME DESCRIPTION [KEYWORDS]
  download ID OUTFILE
  url [ID]
  render ID PROVIDER [file=NAME] [crop=LEFT,TOP,RIGHT,BOTTOM|crop=RIGHT,BOTTOM] [size=WIDTHxHEIGHT]
         [quality=N] [progressive=Disabled|Enabled|ForceSteep] [thumbnail] [orientation=Portrait]
KEYWORDS are comma-separated.";

        /// <summary>
        /// Exit code 0 means the verb ran, 2 means the arguments were not understood, and 1 means
        /// some step threw; in that case only the exception's message is printed.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                // The base modules configure the container first and the Cloudinary module second,
                // so a registration made by the second replaces one of the same type made by the
                // first.
                var context = new ServiceConfigurationContext();
                new DependenciesInitialization().ConfigureContainer(context);
                new CloudinaryInitialization().ConfigureContainer(context);
                // AddSingleton keys by service type, so this cache replaces any
                // ISynchronizedObjectInstanceCache registered by the modules above.
                context.Services.AddSingleton<ISynchronizedObjectInstanceCache>(new MemoryObjectInstanceCache());
                // The locator is pointed at this container before the provider is built and any
                // verb runs, so service lookups made during those steps use these registrations.
                ServiceLocator.Current = context.Services;

                // The cast to the concrete type throws if the registered settings object is of
                // another class, and GetInstance throws if none is registered; Main reports either
                // as exit code 1.
                var settings = (CloudinarySettings)context.Services.GetInstance<ICloudinarySettings>();
                // A missing Example:RootFolder setting passes null as the root folder.
                var provider = new CloudinaryImageProvider(settings.CloudName, settings.ApiKey, settings.ApiSecret, ConfigurationManager.AppSettings["Example:RootFolder"]);
                // Registration is what lets RenderSettings find this provider by its name when the
                // render verb names it.
                ImageProviderFactory.Instance.Register(provider);

                if (!Run(provider, context.Services, args))
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }

                return 0;
            }
            catch (Exception x)
            {
                Console.Error.WriteLine(x.Message);
                return 1;
            }
        }

        /// <summary>
        /// Returns false only when the verb is missing, unknown or short of arguments; failures
        /// inside a verb throw instead and reach Main's catch.
        /// </summary>
        private static bool Run(CloudinaryImageProvider provider, ServiceContainer services, string[] args)
        {
            // Indexes past the end give null, which is how every optional argument is left out.
            string Arg(int index) => index < args.Length ? args[index] : null;
            // A verb with too few arguments is turned into null so that it falls through to
            // default. For example, "get" alone has a length of 1, below its minimum of 2, so the
            // usage text is printed.
            switch (Arg(0) == null || args.Length >= MinimumArgs(Arg(0)) ? Arg(0) : null)
            {
                case "options":
                    PrintOptions(provider.Options, "");
                    return true;
                case "search":
                    // A page that is not a number throws FormatException here.
                    var page = Arg(2) == null ? (int?)null : int.Parse(Arg(2));
                    // Without a FOLDER argument the search is limited to the provider's root
                    // folder.
                    foreach (var found in provider.Search(Arg(1), new[] { FolderOption(Arg(3) ?? provider.RootFolder) }, page))
                    {
                        PrintAsset(found);
                    }
                    return true;
                case "get":
                    PrintAsset(provider.Get(Arg(1)));
                    return true;
                case "upload":
                    // Only the base name of the local path is sent as the filename; KEYWORDS is
                    // optional, so Keywords may be null.
                    var uploaded = new ImageProviderAsset { Filename = Path.GetFileName(Arg(1)), Name = Arg(3), Description = Arg(4), Keywords = Keywords(Arg(5)) };
                    var payload = new ImageProviderAssetData { Bytes = File.ReadAllBytes(Arg(1)) };
                    PrintAsset(provider.Upload(uploaded, payload, new[] { FolderOption(Arg(2)) }));
                    return true;
                case "update":
                    PrintAsset(provider.Update(new ImageProviderAsset { Id = Arg(1), Name = Arg(2), Description = Arg(3), Keywords = Keywords(Arg(4)) }));
                    return true;
                case "download":
                    var data = provider.Download(Arg(1));
                    // Any existing OUTFILE is overwritten.
                    File.WriteAllBytes(Arg(2), data.Bytes);
                    Console.WriteLine($"{data.Bytes.Length} bytes ({data.MimeType}) written to {Arg(2)}");
                    return true;
                case "url":
                    // With no ID the provider is given null.
                    Console.WriteLine(provider.GetResourceUrl(Arg(1)));
                    return true;
                case "render":
                    // Everything from the fourth argument on is passed through as key=value render
                    // options.
                    Console.WriteLine(services.GetInstance<IAdaptiveImageUrlBuilder>().GetImageUrl(RenderSettings(Arg(1), Arg(2), args.Skip(3))));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The count includes the verb itself; upload, for example, needs FILE, FOLDER, NAME and
        /// DESCRIPTION, giving 5. Options, search and url need only the verb, and unknown verbs
        /// reach default in Run anyway.
        /// </summary>
        private static int MinimumArgs(string verb)
        {
            switch (verb)
            {
                case "get": return 2;
                case "download": case "render": return 3;
                case "update": return 4;
                case "upload": return 5;
                default: return 1;
            }
        }

        private static CloudinaryImageProviderOption FolderOption(string folder)
        {
            return new CloudinaryImageProviderOption
            {
                Id = "folder_" + folder,
                Folder = folder,
                Capabilities = ImageProviderOptionCapability.List | ImageProviderOptionCapability.Search
            };
        }

        /// <summary>
        /// "a,b" gives ["a","b"]; items are not trimmed, so "a, b" keeps the space in " b". Null
        /// stays null.
        /// </summary>
        private static string[] Keywords(string keywords)
        {
            return keywords?.Split(',');
        }

        /// <summary>
        /// The image is the asset that the named provider returns for the id, or for a provider that
        /// is not registered, one made from the id, the provider and the file= argument.
        /// </summary>
        private static ImageRenderSettings RenderSettings(string id, string providerName, IEnumerable<string> options)
        {
            // Each option splits at its first '=' only, so "file=a=b.jpg" maps file to "a=b.jpg",
            // and a bare "thumbnail" maps to "". Repeating a key makes ToDictionary throw
            // ArgumentException.
            var values = options.Select(o => o.Split(new[] { '=' }, 2)).ToDictionary(o => o[0], o => o.Length > 1 ? o[1] : "");
            string Value(string key) => values.TryGetValue(key, out var value) ? value : null;

            // Orientation defaults to Landscape, and Enum.Parse is case-sensitive, so "portrait"
            // throws. A non-numeric quality throws FormatException.
            var settings = new ImageRenderSettings
            {
                Image = ImageProviderFactory.Instance.Resolve(providerName)?.Get(id)
                        ?? new ImageProviderAsset { Id = id, Provider = providerName, Filename = Value("file") },
                Quality = Value("quality") == null ? (int?)null : int.Parse(Value("quality")),
                Thumbnail = Value("thumbnail") != null,
                Orientation = Value("orientation") == null ? Orientation.Landscape : (Orientation)Enum.Parse(typeof(Orientation), Value("orientation")),
                ProgressiveRendering = Value("progressive") == null ? ProgressiveRenderingOption.Default : (ProgressiveRenderingOption)Enum.Parse(typeof(ProgressiveRenderingOption), Value("progressive"))
            };

            if (Value("crop") != null)
            {
                // Four numbers give a full rectangle; any other count uses the first two as Right
                // and Bottom with no offset. For example, crop=300,200 gives Width 300 and Height
                // 200 from the origin, while a single number throws IndexOutOfRangeException.
                var edges = Value("crop").Split(',').Select(int.Parse).ToArray();
                settings.Cropped = true;
                settings.Cropping = edges.Length == 4
                    ? new Cropping { Left = edges[0], Top = edges[1], Right = edges[2], Bottom = edges[3] }
                    : new Cropping { Right = edges[0], Bottom = edges[1] };
            }

            if (Value("size") != null)
            {
                // Only a lowercase 'x' separates the values: "640x480" gives 640 by 480.
                var size = Value("size").Split('x').Select(int.Parse).ToArray();
                settings.Resized = true;
                settings.Dimensions = new Dimensions { Width = size[0], Height = size[1] };
            }

            return settings;
        }

        /// <summary>
        /// Recurses into Children with two more spaces of indent per level; a null list prints
        /// nothing.
        /// </summary>
        private static void PrintOptions(IEnumerable<IImageProviderOption> options, string indent)
        {
            foreach (var option in options ?? Enumerable.Empty<IImageProviderOption>())
            {
                Console.WriteLine($"{indent}{option.Id}  \"{option.DisplayName}\"  [{option.Capabilities}]");
                PrintOptions(option.Children, indent + "  ");
            }
        }

        /// <summary>
        /// A null asset throws NullReferenceException here, and Main reports it as exit code 1.
        /// </summary>
        private static void PrintAsset(IImageProviderAsset asset)
        {
            Console.WriteLine($"{asset.Id}  name=\"{asset.Name}\" description=\"{asset.Description}\" file={asset.Filename} " +
                              $"{asset.Width}x{asset.Height} {asset.Filesize} bytes keywords={string.Join(",", asset.Keywords ?? new string[0])} thumbnail={asset.Thumbnail}");
        }
    }
}
