/*
 * Captures the foreground game window's client area, or a fractional slice of it, as a frozen
 * 32-bit BitmapSource. TryGetGameWindow accepts the foreground window only if it is not minimized,
 * belongs to a process with the expected name, and has a client size between 320x200 and
 * 8192x4320. Capture calls it first and refuses a calibration taken at a different size. It then
 * turns the region fractions into client pixels, maps the origin to screen coordinates and copies
 * from the desktop DC into a GDI memory bitmap. It rechecks the foreground window after the copy,
 * and a finally block releases every GDI handle that was created.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace VenomAI.Services;
/// <summary>Captured game-window image together with the client size it was taken at.</summary>
public sealed record GameHudFrame(BitmapSource Image,int WindowWidth,int WindowHeight);
/// <summary>
/// Captures Elite's client rectangle after a fresh foreground check.
/// Screen copying also records transient transparent Windows UI; it is visual context, not ground truth.
/// </summary>
public static class GameHudCapture
{
    /// <summary>
    /// Field order must match the native bitmap header exactly, because GetDIBits reads and writes
    /// this struct by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct BitmapInfo { public uint Size;public int Width;public int Height;public ushort Planes;public ushort BitCount;public uint Compression,SizeImage;public int XPelsPerMeter,YPelsPerMeter;public uint ClrUsed,ClrImportant; }
    [StructLayout(LayoutKind.Sequential)]struct Rect{public int Left,Top,Right,Bottom;}
    [StructLayout(LayoutKind.Sequential)]struct Point{public int X,Y;}
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint window,out uint pid);
    [DllImport("user32.dll")] static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint window,out Rect rect);
    [DllImport("user32.dll")] static extern bool ClientToScreen(nint window,ref Point point);
    [DllImport("user32.dll")] static extern nint GetDC(nint window); [DllImport("user32.dll")] static extern int ReleaseDC(nint window,nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc); [DllImport("gdi32.dll")] static extern nint CreateCompatibleBitmap(nint dc,int width,int height);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc,nint obj); [DllImport("gdi32.dll")] static extern bool BitBlt(nint destination,int x,int y,int width,int height,nint source,int sourceX,int sourceY,uint rasterOperation);
    [DllImport("gdi32.dll")] static extern int GetDIBits(nint dc,nint bitmap,uint start,uint lines,byte[] pixels,ref BitmapInfo info,uint usage);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);[DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    /// <summary>Returns the Elite client rectangle only for a fresh, non-minimized foreground window of a plausible size.</summary>
    public static bool TryGetGameWindow(out nint window,out int width,out int height)
    {
        // The outputs are zeroed so every early return leaves them at 0; only the final size check
        // can return false with nonzero values.
        window=GetForegroundWindow();width=height=0;
        if(window==IntPtr.Zero||IsIconic(window))return false;
        GetWindowThreadProcessId(window,out var pid);
        // The process can exit between the two lookups, so a failed lookup counts as "not the
        // game" rather than throwing.
        try{using var process=Process.GetProcessById((int)pid);if(process.ProcessName!="EliteDangerous64")return false;}
        catch(Exception exception)when(exception is ArgumentException or InvalidOperationException or Win32Exception){return false;}
        if(!GetClientRect(window,out var rect))return false;
        // GetClientRect reports Left and Top as 0, so the differences are the client size. For
        // example, 1920x1080 passes, while 300x200 fails the 320 minimum width.
        width=rect.Right-rect.Left;height=rect.Bottom-rect.Top;return width>=320&&height>=200&&width<=8192&&height<=4320;
    }
    /// <summary>Copies a never-upscaled slice of the current client area.</summary>
    public static GameHudFrame? Capture(HudRegion? region=null,HudCalibration? calibration=null)
    {
        if(!TryGetGameWindow(out var window,out var width,out var height))return null;
        // Calibrated rectangles only hold at the exact size they were taken at: a 1920x1080
        // calibration against a 2560x1440 window yields null.
        if(calibration is not null&&(calibration.WindowWidth!=width||calibration.WindowHeight!=height))return null;
        if(region?.IsValid==false)return null;
        // Fractions are scaled to client pixels and rounded: X 0.25 on a 1920-wide client gives x
        // = 480.
        var x=region is null?0:(int)Math.Round(region.X*width);var y=region is null?0:(int)Math.Round(region.Y*height);
        // The slice is clipped at the right and bottom edges and never scaled: with x = 1800 and
        // Width 0.1 on 1920, the request is 192 but it shrinks to 120.
        var clippedWidth=region is null?width:Math.Min(width-x,(int)Math.Round(region.Width*width));var clippedHeight=region is null?height:Math.Min(height-y,(int)Math.Round(region.Height*height));
        // Slices smaller than 4 pixels on either side are treated as unusable.
        if(clippedWidth<4||clippedHeight<4)return null;
        // BitBlt reads from the whole desktop DC, so the client-relative origin must be converted
        // to screen coordinates.
        var origin=new Point{X=x,Y=y};if(!ClientToScreen(window,ref origin))return null;
        // Handles start at zero so the finally block releases only what was actually created.
        var desktop=GetDC(IntPtr.Zero);var context=IntPtr.Zero;var bitmap=IntPtr.Zero;var oldBitmap=IntPtr.Zero;
        try
        {
            context=CreateCompatibleDC(desktop);bitmap=CreateCompatibleBitmap(desktop,clippedWidth,clippedHeight);
            if(context==IntPtr.Zero||bitmap==IntPtr.Zero)return null;oldBitmap=SelectObject(context,bitmap);
            // If another window took the foreground during the copy, the pixels may show that
            // window, so the frame is discarded.
            if(!BitBlt(context,0,0,clippedWidth,clippedHeight,desktop,origin.X,origin.Y,0x00CC0020)||GetForegroundWindow()!=window)return null;
            // The bitmap is deselected before GetDIBits reads it, and oldBitmap is cleared so the
            // finally block doesn't select it again.
            SelectObject(context,oldBitmap);oldBitmap=IntPtr.Zero;
            // A negative height asks for top-down rows, matching BitmapSource row order. The
            // checked size throws instead of wrapping; 1920x1080 needs 8,294,400 bytes.
            var info=new BitmapInfo{Size=(uint)Marshal.SizeOf<BitmapInfo>(),Width=clippedWidth,Height=-clippedHeight,Planes=1,BitCount=32};var pixels=new byte[checked(clippedWidth*clippedHeight*4)];
            // GetDIBits returns the number of scan lines copied, and a short count means
            // incomplete pixels.
            if(GetDIBits(context,bitmap,0,(uint)clippedHeight,pixels,ref info,0)!=clippedHeight)return null;
            // The stride is four bytes per pixel and Bgr32 ignores the fourth byte. Freezing the
            // image lets other threads read it.
            var source=BitmapSource.Create(clippedWidth,clippedHeight,96,96,PixelFormats.Bgr32,null,pixels,clippedWidth*4);source.Freeze();
            // The frame carries the full client size, not the slice size, so callers can match it
            // against a calibration.
            return new(source,width,height);
        }
        finally{if(oldBitmap!=IntPtr.Zero)SelectObject(context,oldBitmap);if(bitmap!=IntPtr.Zero)DeleteObject(bitmap);if(context!=IntPtr.Zero)DeleteDC(context);if(desktop!=IntPtr.Zero)ReleaseDC(IntPtr.Zero,desktop);}
    }
}
