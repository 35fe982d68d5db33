using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// Sets appSettings as an App.config would; a null value removes the key. Under Mono, HttpRuntime, which the URL builder's
        /// HttpUtility starts, moves ConfigurationManager to the web configuration; started first, that keeps one AppSettings
        /// collection for the run, which this opens for writing.
        /// </summary>
        public static void SetAppSettings(params string[] keysAndValues)
        {
            RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
            var appSettings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(appSettings, false);
            for (var i = 0; i < keysAndValues.Length; i += 2)
            {
                appSettings.Remove(keysAndValues[i]);
                if (keysAndValues[i + 1] != null)
                {
                    appSettings[keysAndValues[i]] = keysAndValues[i + 1];
                }
            }
        }

        public static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
