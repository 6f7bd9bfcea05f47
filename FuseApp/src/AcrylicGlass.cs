/*
 * Turns on the Windows acrylic blur-behind effect for a window handle through the user32
 * SetWindowCompositionAttribute export. Enable fills an AccentPolicy with the acrylic state and
 * the caller's tint. It copies that policy into unmanaged memory and points a
 * WindowCompositionAttributeData at the block under the accent-policy attribute. It then makes the
 * native call and frees the block. Exceptions from marshalling or the import are swallowed and
 * reported as false, so callers can treat the effect as optional.
 */
using System;
using System.Runtime.InteropServices;

namespace Fuse.App;

/// <summary>
/// 原生亚克力背景模糊（user32 SetWindowCompositionAttribute）。
/// 让玻璃卡片里透出背后的内容。不支持时静默降级，不影响功能。
/// </summary>
public static class AcrylicGlass
{
    private enum AccentState
    {
        Disabled = 0,
        BlurBehind = 3,
        AcrylicBlurBehind = 4
    }

    private enum WindowCompositionAttribute
    {
        WCA_ACCENT_POLICY = 19
    }

    /// <summary>
    /// Field order and sizes follow the native accent-policy layout, because the struct is copied
    /// byte for byte into the unmanaged block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public uint GradientColor;
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowCompositionAttributeData
    {
        public WindowCompositionAttribute Attribute;
        public IntPtr Data;
        public int SizeOfData;
    }

    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

    /// <param name="abgrTint">AABBGGRR 格式的着色。</param>
    public static bool Enable(IntPtr hwnd, uint abgrTint)
    {
        try
        {
            var policy = new AccentPolicy
            {
                AccentState = (int)AccentState.AcrylicBlurBehind,
                GradientColor = abgrTint
            };
            var policySize = Marshal.SizeOf(policy);
            var policyPtr = Marshal.AllocHGlobal(policySize);
            // fDeleteOld is false because the freshly allocated block holds no earlier structure
            // to release.
            Marshal.StructureToPtr(policy, policyPtr, false);

            var data = new WindowCompositionAttributeData
            {
                Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY,
                Data = policyPtr,
                SizeOfData = policySize
            };
            SetWindowCompositionAttribute(hwnd, ref data);
            Marshal.FreeHGlobal(policyPtr);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
