/*
 * Names and initializes the shared blob cache, and shuts it down, waiting synchronously until
 * shutdown finishes.
 */
using Akavache;

namespace ValbeVel
{
    public static class StorageManager
    {
        public static void InitStorage()
        {
            BlobCache.ApplicationName = "Flow";
            BlobCache.EnsureInitialized();
        }

        public static void FinalizeStorage()
        {
            BlobCache.Shutdown().Wait();
        }
    }
}
