// Stand-in for Akavache: each cache is a folder of JSON files, one per key, under the user's local
// data folder in a folder named by BlobCache.ApplicationName, so what is stored survives a restart.
// A missing key fails with KeyNotFoundException, as Akavache's does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Akavache
{
    public interface IBlobCache
    {
        IObservable<T> GetObject<T>(string key);

        /// <summary>
        /// absoluteExpiration is ignored in this stub, so an entry stays until it is invalidated,
        /// unlike Akavache, which stops returning it once that time has passed.
        /// </summary>
        IObservable<Unit> InsertObject<T>(string key, T value, DateTimeOffset? absoluteExpiration = null);

        IObservable<Unit> InvalidateObject<T>(string key);

        IObservable<Unit> Invalidate(string key);

        IObservable<Unit> Flush();
    }

    public static class BlobCache
    {
        static IBlobCache localMachine, secure;

        public static string ApplicationName { get; set; } = "Akavache";

        public static IBlobCache LocalMachine => localMachine ??= new JsonFileBlobCache("LocalMachine");

        /// <summary>
        /// Secure writes plain JSON files in this stub, just as LocalMachine does, unlike Akavache,
        /// whose Secure cache encrypts what it stores.
        /// </summary>
        public static IBlobCache Secure => secure ??= new JsonFileBlobCache("Secure");

        public static void EnsureInitialized()
        {
        }

        public static Task Shutdown()
        {
            localMachine = secure = null;
            return Task.CompletedTask;
        }
    }

    class JsonFileBlobCache : IBlobCache
    {
        readonly string folder;

        public JsonFileBlobCache(string name)
        {
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), BlobCache.ApplicationName, name);
            Directory.CreateDirectory(folder);
        }

        string PathOf(string key) => Path.Combine(folder, Convert.ToHexString(Encoding.UTF8.GetBytes(key)) + ".json");

        static IObservable<T> Run<T>(Func<T> work)
        {
            try
            {
                return Observable.Return(work());
            }
            catch (Exception e)
            {
                return Observable.Throw<T>(e);
            }
        }

        public IObservable<T> GetObject<T>(string key) => Run(() =>
        {
            lock (this)
            {
                if (!File.Exists(PathOf(key)))
                    throw new KeyNotFoundException("The given key was not present in the cache: " + key);
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(PathOf(key)));
            }
        });

        public IObservable<Unit> InsertObject<T>(string key, T value, DateTimeOffset? absoluteExpiration = null) => Run(() =>
        {
            lock (this)
                File.WriteAllText(PathOf(key), JsonConvert.SerializeObject(value));
            return Unit.Default;
        });

        public IObservable<Unit> InvalidateObject<T>(string key) => Invalidate(key);

        public IObservable<Unit> Invalidate(string key) => Run(() =>
        {
            lock (this)
                File.Delete(PathOf(key));
            return Unit.Default;
        });

        public IObservable<Unit> Flush() => Run(() => Unit.Default);
    }
}
