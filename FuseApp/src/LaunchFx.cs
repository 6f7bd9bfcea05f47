using System;

namespace Fuse.App
{
    /// <summary>启动动画的进度换算。</summary>
    internal static class LaunchFx
    {
        /// <summary>
        /// LoaderCombo already reports the overall progress of the launch, whatever the stage, so
        /// the orb only needs it kept within 0..1.
        /// </summary>
        public static double MapStageProgress(string stage, double progress) =>
            Math.Clamp(progress, 0, 1);
    }
}
