/*
 * Holds the persisted state of one download task: source, destination, expected hash, status,
 * progress and timestamps. DownloadTaskStore saves these as JSON and copies them through JSON.
 */
using System;

namespace Fuse.Core.Download
{
    public sealed class DownloadTaskRecord
    {
        /// <summary>
        /// Defaults to a new GUID written as 32 hex digits without dashes; the store finds records
        /// only by this value.
        /// </summary>
        public string TaskId { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "file";
        public string SourceUrl { get; set; } = "";
        public string DestPath { get; set; } = "";
        public string ExpectedHash { get; set; }
        public HashAlgo Algo { get; set; }
        public string ManifestPath { get; set; }
        public string Meta { get; set; }
        public DownloadTaskStatus Status { get; set; }
        public double Progress { get; set; }
        public long TotalBytes { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? FinishedAt { get; set; }
    }
}
