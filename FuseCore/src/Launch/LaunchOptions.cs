/*
 * Holds the settings for one game launch as init-only properties, fixed once the object
 * initializer ends. The five directory and version-id properties are required and must be set
 * there. The rest fall back to the defaults shown, or to null where no default is given.
 */
using System;
using System.Collections.Generic;
using Fuse.Core.Versioning;

namespace Fuse.Core.Launch
{
    public sealed class LaunchOptions
    {
        /// <summary>版本根目录（.fuse/versions）。</summary>
        public required string VersionsRoot { get; init; }
        /// <summary>标准 Minecraft 版本 JSON ID。</summary>
        public required string VersionId { get; init; }
        /// <summary>游戏目录（.fuse/instances/&lt;profile&gt;）。</summary>
        public required string GameDirectory { get; init; }
        /// <summary>共享原版库根目录（.fuse/libraries）。</summary>
        public required string LibrariesDirectory { get; init; }
        /// <summary>共享资源根目录（.fuse/assets）。</summary>
        public required string AssetsRoot { get; init; }

        public long MaxHeapMb { get; init; } = 4096;
        /// <summary>玩家手动指定的 Java Home（null 时自动选择）。</summary>
        public string JavaHomeOverride { get; init; }
        public string JavaRuntimesRoot { get; init; }
        public bool AutoInstallJava { get; init; } = true;
        public bool IgnoreInstalledJava { get; init; }
        public string ServerAddress { get; init; }
        public int WindowWidth { get; init; } = 854;
        public int WindowHeight { get; init; } = 480;
        public bool Fullscreen { get; init; }
        public int WindowTimeoutSeconds { get; init; } = 120;
        /// <summary>
        /// Defaults to an empty array, so it can be enumerated without a null check unless a caller
        /// explicitly sets null.
        /// </summary>
        public IReadOnlyList<string> ExtraJvmArgs { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Has no initializer, so it is null unless a caller supplies a callback that takes an
        /// McVersion and returns a task.
        /// </summary>
        public Func<McVersion, System.Threading.Tasks.Task> AutoRepair { get; init; }
    }
}
