/*
 * Positional record grouping a game Process, its JVM and game argument lists, and a JavaRuntime.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Fuse.Core.Java;

namespace Fuse.Core.Launch
{
    public sealed record LaunchResult(
        Process GameProcess,
        IReadOnlyList<string> JvmArgs,
        IReadOnlyList<string> GameArgs,
        JavaRuntime Java);
}
