/*
 * Defines an empty Preserve attribute and a class carrying it whose static constructor names the
 * Akavache SQLite blob cache type and always throws if run.
 */
using System;
using Xamvvm;

namespace LORRERA
{
    [Preserve]
    public static class LinkerPreserve
    {
        static LinkerPreserve()
        {
            throw new Exception(typeof(Akavache.Sqlite3.SQLitePersistentBlobCache).FullName);
        }
    }

    public class PreserveAttribute : Attribute
    {
        public PreserveAttribute() { }
    }
}
