/*
 * Captures a window or the whole screen on Linux and returns it as a CompanionWindowImage. Without
 * Wayland it runs CompanionNative.Capture on a thread-pool thread. Under Wayland it starts the
 * runtime/FenneVel.PortalCapture helper beside the app, copies the image bytes from its standard
 * output and decodes them with SkiaSharp. It then hands the bitmap to CompanionNative.Encode with
 * the same maximum. Cancelling the token kills the helper, and the finally block disposes the
 * registration and the process on every path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace FenneVel.Windows
{
    internal static class LinuxCapture
    {
        internal static async Task<CompanionWindowImage> CaptureAsync(IntPtr window,int maximum,bool fullScreen,CancellationToken token)
        {
            Process? process=null;
            CancellationTokenRegistration registration=default;
            try
            {
                if(!CompanionNative.Wayland) return await Task.Run(()=>
                {
                    token.ThrowIfCancellationRequested();
                    return CompanionNative.Capture(window,maximum,fullScreen);
                },token);
                string helper=Path.Combine(AppContext.BaseDirectory,"runtime/FenneVel.PortalCapture");
                ProcessStartInfo startInfo=new(helper)
                {
                    UseShellExecute=false,
                    RedirectStandardOutput=true,
                    RedirectStandardError=true
                };
                // Full-screen captures start the helper with no arguments; every other capture
                // passes --foreground.
                if(!fullScreen) startInfo.ArgumentList.Add("--foreground");
                process=LinuxProcesses.Start(startInfo);
                // Cancelling kills the helper and its child processes, which also ends the pending
                // pipe reads. The empty catch keeps an error from Kill, for example after the
                // helper has already exited, from escaping the cancellation callback.
                registration=token.Register(()=>
                {
                    try { process?.Kill(true); }
                    catch { }
                });
                // Standard error is read concurrently while standard output is copied, so neither
                // redirected pipe fills up and stalls the helper. That text is only used as the
                // exception message when the exit code is nonzero.
                Task<string> errors=process.StandardError.ReadToEndAsync(token);
                using MemoryStream imageData=new();
                await process.StandardOutput.BaseStream.CopyToAsync(imageData,token);
                await process.WaitForExitAsync(token);
                if(process.ExitCode!=0) throw new IOException((await errors).Trim());
                using SKBitmap bitmap=SKBitmap.Decode(imageData.ToArray())??throw new IOException("桌面截图未返回有效图像。");
                // The product is computed in long because int multiplication could overflow. For
                // example, 50000×50000 is 2,500,000,000, which is beyond int range.
                if((long)bitmap.Width*bitmap.Height>150000000L) throw new IOException("截图尺寸过大。"); return CompanionNative.Encode(bitmap,maximum);
            }
            finally
            {
                registration.Dispose(); process?.Dispose();
            }
        }
    }
    internal sealed record CompanionWindowImage(string DataUrl,int Width,int Height)
    {
        /// <summary>
        /// The Base64 payload is whatever follows the first comma, so "data:image/png;base64,AAAA"
        /// decodes "AAAA". If there is no comma, IndexOf gives -1 and the whole string is decoded.
        /// </summary>
        internal void SavePng(string path)=>File.WriteAllBytes(path,Convert.FromBase64String(DataUrl[(DataUrl.IndexOf(',') + 1)..]));
    }
}
