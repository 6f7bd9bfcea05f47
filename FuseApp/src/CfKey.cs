namespace Fuse.App
{
    /// <summary>
    /// The CurseForge API key that a release build injects. This build holds none, so Unwrap
    /// returns null and CurseForge stays off.
    /// </summary>
    internal static class CfKey
    {
        /// <summary>A fresh copy of the key each call (the caller clears it), or null.</summary>
        public static byte[]? Unwrap() => null;
    }
}
