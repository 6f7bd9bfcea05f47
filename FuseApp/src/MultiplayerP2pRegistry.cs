/*
 * Keeps FuseLinkGuest sessions referenced in one static list guarded by a single lock, so they
 * stay alive until released one by one or disposed together. Release and DisposeAll swallow
 * exceptions from Dispose, so one failing guest does not stop the cleanup of the others.
 */
using System.Collections.Generic;
using System.Windows.Threading;
using MediaImage = System.Windows.Media.Imaging.BitmapImage;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
namespace Fuse.App
{
    internal static class MultiplayerP2pRegistry
    {
        private static readonly object Gate = new object();
        private static readonly List<Fuse.Core.Multiplayer.FuseLink.FuseLinkGuest> Sessions = new List<Fuse.Core.Multiplayer.FuseLink.FuseLinkGuest>();

        public static void Hold(Fuse.Core.Multiplayer.FuseLink.FuseLinkGuest guest)
        {
            // Holding the same guest twice adds it twice, and Release removes only one entry,
            // since List.Remove drops the first match.
            lock (Gate) Sessions.Add(guest);
        }

        public static void Release(Fuse.Core.Multiplayer.FuseLink.FuseLinkGuest guest)
        {
            lock (Gate) Sessions.Remove(guest);
            // Dispose runs outside the lock, and it runs even for a guest that was never held.
            try { guest.Dispose(); } catch { }
        }

        public static void DisposeAll()
        {
            lock (Gate)
            {
                foreach (Fuse.Core.Multiplayer.FuseLink.FuseLinkGuest g in Sessions)
                {
                    try { g.Dispose(); } catch { }
                }
                Sessions.Clear();
            }
        }
    }
}
