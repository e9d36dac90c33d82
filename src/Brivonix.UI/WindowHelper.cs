/*
 * Sizes and centres windows within the work area of the monitor that shows them. Both methods
 * convert the work area from device pixels to device-independent units by dividing by the window's
 * DPI scale. SizeWindow then scales each axis by a SizePreference, clamps it, optionally fits an
 * aspect ratio, sizes the given element and centres the owner. CenterWindow only positions a
 * window at its current size and keeps it on screen.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Brivonix.UI
{
    public class SizePreference
    {
        public float Scale { get; set; }
        public Nullable<float> Min { get; set; }
        public Nullable<float> Max { get; set; }
        
        public SizePreference()
        {
            Scale = 1;
        }
        
        /// <summary>
        /// Min is checked before Max, so a value under Min returns Min even when Min exceeds Max.
        /// An unset bound places no limit.
        /// </summary>
        public float Clamp(float value)
        {
            if (Min.HasValue)
                if (value < Min.Value)
                    return Min.Value;
            if (Max.HasValue)
                if (value > Max.Value)
                    return Max.Value;
            return value;
        }
    }
    
    public static class WindowHelper
    {
        public static void SizeWindow(Window owner, FrameworkElement target, SizePreference xPrefs, SizePreference yPrefs, Nullable<float> targetRatio)
        {
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(owner).Handle);
            var dpiX = PresentationSource.FromVisual(owner).CompositionTarget.TransformToDevice;

            // At 150% scaling M11 is 1.5, so a working area 1920 pixels wide becomes 1280 units.
            Rect workArea = new Rect(screen.WorkingArea.Left / dpiX.M11,
                                     screen.WorkingArea.Top / dpiX.M22,
                                     screen.WorkingArea.Width / dpiX.M11,
                                     screen.WorkingArea.Height / dpiX.M22);
            float xSize = (float)workArea.Width * xPrefs.Scale;
            float ySize = (float)workArea.Height * yPrefs.Scale;
            xSize = xPrefs.Clamp(xSize);
            ySize = yPrefs.Clamp(ySize);
            // The ratio is width over height. With xSize 1024, ySize 700 and ratio 16/9, hForWidth
            // is 576, so the height shrinks to 576. With ySize 500 the width shrinks to about 889
            // instead. The second clamp can move the result off the ratio.
            if (targetRatio.HasValue) {
                float ratio = targetRatio.Value;
                float hForWidth = xSize / ratio;
                if (hForWidth > ySize)
                {
                    xSize = ySize * ratio;
                    xSize = xPrefs.Clamp(xSize);
                }
                else
                {
                    ySize = hForWidth;
                    ySize = yPrefs.Clamp(ySize);
                }
            }

            // These final caps keep the size inside the work area even when Min asks for more.
            if (xSize > workArea.Width)
                xSize = (float)workArea.Width;
            if (ySize > workArea.Height)
                ySize = (float)workArea.Height;
            target.Width = Math.Floor(xSize);
            target.Height = Math.Floor(ySize);
            
            // Centres the owner using the sizes from before flooring.
            owner.Left = workArea.Left + (workArea.Width - xSize ) / 2;
            owner.Top  = workArea.Top + (workArea.Height - ySize)  / 2;
        }
        
        public static void CenterWindow(Window target)
        {
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(target).Handle);
            var dpiX   = PresentationSource.FromVisual(target).CompositionTarget.TransformToDevice;

            Rect workArea = new Rect(screen.WorkingArea.Left / dpiX.M11,
                                     screen.WorkingArea.Top  / dpiX.M22,
                                     screen.WorkingArea.Width / dpiX.M11,
                                     screen.WorkingArea.Height / dpiX.M22);

            target.Top = workArea.Top + (workArea.Height - target.Height) / 2;
            target.Left = workArea.Left + (workArea.Width - target.Width) / 2;
            // A window taller or wider than the space is moved up or left to leave a 50-unit gap.
            // The top and left are then clamped to the work area, so the window's top-left corner
            // stays on screen.
            if (target.Top + target.Height > workArea.Bottom)
                target.Top = workArea.Bottom - target.Height - 50;
            if (target.Top < workArea.Top)
                target.Top = workArea.Top;
            if (target.Left + target.Width > workArea.Right)
                target.Left = workArea.Right - target.Width - 50;
            if (target.Left < workArea.Left)
                target.Left = workArea.Left;            
        }
    }
}
