/*
 * Stores queued request records in a local SQLite table through an async sqlite-net connection.
 * Each record tracks whether it is completed and whether its file was deleted. Queries return
 * pending records by type, oldest first, and count pending work. Saving inserts or updates by
 * primary key. For completed videos, parts are grouped by the name taken from the file name, and
 * only groups that hold every expected part are returned.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LORRERA
{
    /// <summary>
    /// One row per cached request. SQLite assigns ID on insert, so an ID of zero marks a record
    /// that has not been stored yet.
    /// </summary>
    public class RequestCached
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public string ChamadoID { get; set; }
        public string VisitaID { get; set; }
        public string File { get; set; }
        public CacheRequestType Type { get; set; }
        public DateTime Date { get; set; }
        public bool Completed { get; set; }
        public bool FileDeleted { get; set; }

        public RequestCached()
        {
        }
    }

    public class RequestCachedDatabase
    {
        readonly SQLiteAsyncConnection database;

        public RequestCachedDatabase(string dbPath)
        {
            database = new SQLiteAsyncConnection(dbPath);
            // Blocks until the table exists, so every later query can rely on it.
            database.CreateTableAsync<RequestCached>().Wait();
        }

        public Task<List<RequestCached>> GetItemsNotCompletedByTypeAsync(CacheRequestType Type)
        {
            return database.QueryAsync<RequestCached>("SELECT * FROM [RequestCached] WHERE [Completed] = 0 AND [Type] = ? ORDER BY [Date] ASC", Type);
        }

        public Task<RequestCached> GetItemByVisitaIDAsync(string id)
        {
            // Returns the first row whose VisitaID matches, or null when none does.
            return database.Table<RequestCached>().Where(i => i.VisitaID == id).FirstOrDefaultAsync();
        }

        public Task<int> SaveItemAsync(RequestCached item)
        {
            // A zero ID means the row was never inserted, so it is inserted. Any other ID updates
            // the existing row. Both calls return the number of affected rows.
            if (item.ID != 0)
            {
                return database.UpdateAsync(item);
            }
            else
            {
                return database.InsertAsync(item);
            }
        }

        public Task<int> DeleteItemAsync(RequestCached item)
        {
            return database.DeleteAsync(item);
        }

        public Task<int> CountNotCompleted(CacheRequestType statusUpdate)
        {
            return database.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM [RequestCached] WHERE [Completed] = 0 AND [Type] = ?", statusUpdate);
        }

        /// <summary>
        /// Counts pending rows across all types, unlike the public overload, which filters by one
        /// type.
        /// </summary>
        internal Task<int> CountNotCompleted()
        {
            return database.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM [RequestCached] WHERE [Completed] = 0");
        }

        public async Task<List<RequestCached>> GetAllCompletedNonVideos()
        {
            return await database.QueryAsync<RequestCached>("SELECT * FROM [RequestCached] WHERE [Completed] = 1 AND [FileDeleted] = 0 AND [Type] != ? ORDER BY [Date] ASC", CacheRequestType.Video);
        }

        public async Task<List<KeyValuePair<string, List<RequestCached>>>> GetAllCompletedVideo()
        {
            // obter lista
            var resultsAllVideos = await database.QueryAsync<RequestCached>("SELECT * FROM [RequestCached] WHERE [Completed] = 1 AND [FileDeleted] = 0 AND [Type] = ? ORDER BY [Date] ASC", CacheRequestType.Video);

            // Map video to number of parts
            Dictionary<string, int> videos = new Dictionary<string, int>();
            Dictionary<string, List<RequestCached>> map = new Dictionary<string, List<RequestCached>>();
            // Group 1 is the video name and group 3 the expected part count. For
            // video_part_a.part_2.3 the name is a and three parts are expected.
            var regex = new Regex(@"video_part_(.+)\.part_(\d+)\.(\d+)", RegexOptions.IgnoreCase);
            foreach (var resultsAllVideo in resultsAllVideos)
            {
                var result = regex.Match(resultsAllVideo.File);
                if (result.Success)
                {
                    var videoName = result.Groups[1].ToString();
                    if (!videos.ContainsKey(videoName))
                    {
                        // The expected count comes from the first row seen for each name. Later
                        // rows with the same name only join its list.
                        videos.Add(videoName, Convert.ToInt32(result.Groups[3].ToString()));

                        var row = new List<RequestCached>();
                        row.Add(resultsAllVideo);
                        map.Add(videoName, row);

                    }
                    else
                    {
                        map[videoName].Add(resultsAllVideo);
                    }
                }
            }

            // Keeps a video only when its row count equals the expected count. With 3 expected,
            // two rows drop the group and three keep it. Rows whose file name does not match the
            // pattern never appear.
            return map.Where(x => {

                if (videos[x.Key] == x.Value.Count)
                    return true;

                return false;
            }).ToList();
        }
    }
}
