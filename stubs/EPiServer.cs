/*
 * Stand-in for the Episerver CMS framework, which no registry serves: a host, not rebuilt. It holds
 * only the members this add-on calls: module attributes, a plain service container, an object cache
 * over System.Runtime.Caching.MemoryCache, a lookup in the language XML that assemblies embed under
 * a "lang" folder, and a logger that writes to standard error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Xml.Linq;
using EPiServer.Framework.Initialization;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(Type dependency)
        {
            Dependency = dependency;
        }

        public Type Dependency { get; }
    }
}

namespace EPiServer.Framework.Initialization
{
    public class InitializationEngine
    {
    }
}

namespace EPiServer.ServiceLocation
{
    public interface IConfigurableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }

    public class ServiceConfigurationContext
    {
        public ServiceContainer Services { get; } = new ServiceContainer();
    }

    /// <summary>
    /// Holds one instance per service type; the host hands it to ServiceLocator.Current.
    /// </summary>
    public class ServiceContainer
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public void AddSingleton<T>(T instance)
        {
            _instances[typeof(T)] = instance;
        }

        public T GetInstance<T>()
        {
            if (!_instances.TryGetValue(typeof(T), out var instance))
            {
                throw new InvalidOperationException($"No instance of {typeof(T).Name} is registered");
            }

            return (T)instance;
        }
    }

    public static class ServiceLocator
    {
        public static ServiceContainer Current { get; set; }
    }
}

namespace EPiServer.Framework.Cache
{
    public enum CacheTimeoutType
    {
        Sliding
    }

    public class CacheEvictionPolicy
    {
        public CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType)
        {
            Expiration = expiration;
            TimeoutType = timeoutType;
        }

        public TimeSpan Expiration { get; }
        public CacheTimeoutType TimeoutType { get; }
    }

    public interface ISynchronizedObjectInstanceCache
    {
        object Get(string key);
        void Insert(string key, object value, CacheEvictionPolicy evictionPolicy);
    }

    public class MemoryObjectInstanceCache : ISynchronizedObjectInstanceCache
    {
        private readonly MemoryCache _cache = new MemoryCache("objects");

        public object Get(string key)
        {
            return _cache.Get(key);
        }

        public void Insert(string key, object value, CacheEvictionPolicy evictionPolicy)
        {
            _cache.Set(key, value, new CacheItemPolicy { SlidingExpiration = evictionPolicy.Expiration });
        }
    }
}

namespace EPiServer.Framework.Localization
{
    public class LocalizationService
    {
        public static LocalizationService Current { get; } = new LocalizationService();

        /// <summary>
        /// Follows a key such as "/a/b/c" below each language element of the loaded assemblies'
        /// lang\*.xml resources; null when no file holds it.
        /// </summary>
        public string GetString(string resourceKey)
        {
            // The real LocalizationService picks text for the current UI culture and returns a
            // missing-text placeholder for unknown keys; this one takes the first language element
            // found, whatever its culture, and returns null.
            var path = resourceKey.Trim('/').Split('/');
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetManifestResourceNames()
                    .Where(n => n.Contains(".lang.") && n.EndsWith(".xml"))
                    .Select(n => XDocument.Load(a.GetManifestResourceStream(n))))
                .SelectMany(d => d.Root.Elements("language"))
                .Select(l => path.Aggregate(l, (e, name) => e?.Element(name))?.Value)
                .FirstOrDefault(text => text != null);
        }
    }
}

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Debug(string message);
        void Error(string message, Exception exception);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type)
        {
            return new ErrorStreamLogger(type.Name);
        }

        private class ErrorStreamLogger : ILogger
        {
            private readonly string _name;

            public ErrorStreamLogger(string name)
            {
                _name = name;
            }

            public void Debug(string message)
            {
                Console.Error.WriteLine($"DEBUG {_name}: {message}");
            }

            public void Error(string message, Exception exception)
            {
                Console.Error.WriteLine($"ERROR {_name}: {message}: {exception.Message}");
            }
        }
    }
}
