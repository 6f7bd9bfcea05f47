/*
 * Keeps task records in memory, loaded once from a JSON file, and rewrites the whole file after
 * each change. Every public member takes the same lock and hands out or stores deep copies, so
 * callers never hold a reference into the internal list. RestoreOnStartup turns any task left
 * Downloading back into Queued.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Fuse.Core.Download
{
    /// <summary>
    /// Persists DownloadTaskRecord list to a JSON file, writing through a temp file.
    /// </summary>
    public sealed class DownloadTaskStore
    {
        private readonly string _path;
        private List<DownloadTaskRecord> _records;
        private readonly object _lock = new object();

        public DownloadTaskStore(string path)
        {
            _path = path;
            _records = Load(path);
        }

        /// <summary>
        /// A missing file, an I/O error, malformed JSON or a literal JSON null all give an empty
        /// list; other exception types still propagate.
        /// </summary>
        private static List<DownloadTaskRecord> Load(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    return JsonConvert.DeserializeObject<List<DownloadTaskRecord>>(json)
                           ?? new List<DownloadTaskRecord>();
                }
            }
            catch (IOException) { /* treat as empty */ }
            catch (JsonException) { /* treat as empty */ }
            return new List<DownloadTaskRecord>();
        }

        public IReadOnlyList<DownloadTaskRecord> GetAll()
        {
            lock (_lock) return _records.Select(Clone).ToList();
        }

        public DownloadTaskRecord Get(string taskId)
        {
            lock (_lock)
            {
                var r = _records.FirstOrDefault(x => x.TaskId == taskId);
                return r == null ? null : Clone(r);
            }
        }

        public void Upsert(DownloadTaskRecord record)
        {
            lock (_lock)
            {
                int idx = _records.FindIndex(r => r.TaskId == record.TaskId);
                // An existing TaskId is replaced in place and keeps its position; a new one is
                // appended. Either way a copy is stored, so later edits by the caller do not
                // change it.
                if (idx >= 0) _records[idx] = Clone(record);
                else _records.Add(Clone(record));
                Save();
            }
        }

        public bool Remove(string taskId)
        {
            lock (_lock)
            {
                // Every record with this TaskId is removed, and the file is rewritten only if at
                // least one was.
                bool removed = _records.RemoveAll(r => r.TaskId == taskId) > 0;
                if (removed) Save();
                return removed;
            }
        }

        /// <summary>
        /// On startup: demote Downloading → Queued (crash recovery). Returns all records.
        /// </summary>
        public IReadOnlyList<DownloadTaskRecord> RestoreOnStartup()
        {
            lock (_lock)
            {
                int demoted = 0;
                // Only Status changes here, so the list itself is not modified while Where
                // enumerates it.
                foreach (var r in _records.Where(r => r.Status == DownloadTaskStatus.Downloading))
                {
                    r.Status = DownloadTaskStatus.Queued;
                    demoted++;
                }
                if (demoted > 0) Save();
                return _records.Select(Clone).ToList();
            }
        }

        private void Save()
        {
            // Runs under the caller's lock. The full list goes to a sibling .tmp file first, and
            // only then is the old file deleted and replaced by a move.
            var tmp = _path + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(tmp, JsonConvert.SerializeObject(_records, Formatting.Indented));
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(tmp, _path);
        }

        /// <summary>
        /// The copy is made by serializing and deserializing, so only properties that round-trip
        /// through JSON survive.
        /// </summary>
        private static DownloadTaskRecord Clone(DownloadTaskRecord r) =>
            JsonConvert.DeserializeObject<DownloadTaskRecord>(JsonConvert.SerializeObject(r));
    }
}
