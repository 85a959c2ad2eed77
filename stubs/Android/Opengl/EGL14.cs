// Stand-in for Android.Opengl's EGL14/EGLExt: EGL implemented on GLX (Mesa) on the X display $DISPLAY (Xvfb), pbuffer surfaces only.
using System;
using System.Runtime.InteropServices;

namespace Android.Opengl
{
    public abstract class EGLObjectHandle : Java.Lang.Object
    {
        internal IntPtr Handle;
    }
    public class EGLDisplay : EGLObjectHandle { }
    public class EGLConfig : EGLObjectHandle { }
    public class EGLContext : EGLObjectHandle { }
    public class EGLSurface : EGLObjectHandle
    {
        internal int Width, Height;
        // The Surface a window surface draws into, and the time set for the frame being drawn.
        internal Android.Views.Surface Window;
        internal long PresentationTimeNs;
    }

    public class EGL14 : Java.Lang.Object
    {
        public const int EglSuccess = 0x3000;
        const int EglNotInitialized = 0x3001, EglBadAlloc = 0x3003, EglBadConfig = 0x3005, EglBadContext = 0x3006, EglBadMatch = 0x3009, EglBadSurface = 0x300D;
        public const int EglBlueSize = 0x3022, EglGreenSize = 0x3023, EglRedSize = 0x3024, EglSurfaceType = 0x3033,
            EglNone = 0x3038, EglRenderableType = 0x3040, EglHeight = 0x3056, EglWidth = 0x3057, EglContextClientVersion = 0x3098;
        public const int EglDefaultDisplay = 0, EglPbufferBit = 1, EglOpenglEs2Bit = 4;

        public static EGLDisplay EglNoDisplay { get; } = new EGLDisplay();
        public static EGLContext EglNoContext { get; } = new EGLContext();
        public static EGLSurface EglNoSurface { get; } = new EGLSurface();

        [ThreadStatic] static int error;
        static EGLDisplay display;
        static readonly object gate = new object();
        /// <summary>
        /// Returning 0 keeps Xlib from falling back to its default handler, which exits the
        /// process; the error is recorded on whichever thread runs the handler.
        /// </summary>
        static readonly Glx.ErrorHandler onXError = (d, e) => { error = EglBadMatch; Console.Error.WriteLine($"X error {Marshal.ReadByte(e, 32)} (request {Marshal.ReadByte(e, 33)}.{Marshal.ReadByte(e, 34)})"); return 0; };

        static bool Fail(int code) { error = code; return false; }

        public static int EglGetError() { var e = error == 0 ? EglSuccess : error; error = EglSuccess; return e; }

        /// <summary>
        /// display_id is ignored. The one display is opened from $DISPLAY on the first call and
        /// shared by every later caller. If the X server can't be opened, EglNoDisplay is returned
        /// and the next call tries again.
        /// </summary>
        public static EGLDisplay EglGetDisplay(int display_id)
        {
            lock (gate)
            {
                if (display == null)
                {
                    Glx.XInitThreads();
                    Glx.XSetErrorHandler(onXError);
                    var x = Glx.XOpenDisplay(null);
                    if (x == IntPtr.Zero) return EglNoDisplay;
                    display = new EGLDisplay { Handle = x };
                }
                return display;
            }
        }

        public static bool EglInitialize(EGLDisplay dpy, int[] major, int majorOffset, int[] minor, int minorOffset)
        {
            if (dpy.Handle == IntPtr.Zero) return Fail(EglNotInitialized);
            major[majorOffset] = 1;
            minor[minorOffset] = 4;
            return true;
        }

        // The display stays open for the process: other threads may still hold its surfaces.
        public static bool EglTerminate(EGLDisplay dpy) => true;

        /// <summary>Picks an RGBA8, double-buffered pbuffer config with at least the asked colour sizes.</summary>
        public static bool EglChooseConfig(EGLDisplay dpy, int[] attrib_list, int attrib_listOffset, EGLConfig[] configs, int configsOffset, int config_size, int[] num_config, int num_configOffset)
        {
            // Only the red, green and blue sizes are read, with 8 as the floor. Surface type,
            // renderable type and EglRecordableAndroid are ignored, whereas EGL filters on every
            // attribute, so asking for red 5 still gives an 8-bit config.
            int r = 8, g = 8, b = 8;
            for (int i = attrib_listOffset; attrib_list[i] != EglNone; i += 2)
            {
                if (attrib_list[i] == EglRedSize) r = Math.Max(r, attrib_list[i + 1]);
                if (attrib_list[i] == EglGreenSize) g = Math.Max(g, attrib_list[i + 1]);
                if (attrib_list[i] == EglBlueSize) b = Math.Max(b, attrib_list[i + 1]);
            }
            int[] glx = { Glx.DrawableType, Glx.PbufferBit, Glx.RenderType, Glx.RgbaBit, Glx.DoubleBuffer, 1,
                Glx.RedSize, r, Glx.GreenSize, g, Glx.BlueSize, b, Glx.AlphaSize, 8, 0 };
            var list = Glx.glXChooseFBConfig(dpy.Handle, Glx.XDefaultScreen(dpy.Handle), glx, out int n);
            if (list == IntPtr.Zero || n == 0) { num_config[num_configOffset] = 0; return Fail(EglBadConfig); }
            int count = Math.Min(n, config_size);
            for (int i = 0; i < count; i++) configs[configsOffset + i] = new EGLConfig { Handle = Marshal.ReadIntPtr(list, i * IntPtr.Size) };
            num_config[num_configOffset] = count;
            Glx.XFree(list);
            return true;
        }

        /// <summary>An OpenGL ES context (GLX ES2 profile) of the client version asked for.</summary>
        public static EGLContext EglCreateContext(EGLDisplay dpy, EGLConfig config, EGLContext share_context, int[] attrib_list, int offset)
        {
            int version = 1;
            for (int i = offset; attrib_list[i] != EglNone; i += 2)
                if (attrib_list[i] == EglContextClientVersion) version = attrib_list[i + 1];
            if (config == null || config.Handle == IntPtr.Zero) { Fail(EglBadConfig); return EglNoContext; }
            int[] glx = { Glx.ContextMajorVersion, version, Glx.ContextMinorVersion, 0, Glx.ContextProfileMask, Glx.ContextEs2ProfileBit, 0 };
            var ctx = Glx.CreateContextAttribs(dpy.Handle, config.Handle, share_context.Handle, 1, glx);
            if (ctx == IntPtr.Zero) { Fail(EglBadMatch); return EglNoContext; }
            return new EGLContext { Handle = ctx };
        }

        public static bool EglDestroyContext(EGLDisplay dpy, EGLContext ctx)
        {
            if (ctx.Handle == IntPtr.Zero) return Fail(EglBadContext);
            Glx.glXDestroyContext(dpy.Handle, ctx.Handle);
            ctx.Handle = IntPtr.Zero;
            return true;
        }

        static EGLSurface CreatePbuffer(EGLDisplay dpy, EGLConfig config, int width, int height, Android.Views.Surface window)
        {
            int[] glx = { Glx.PbufferWidth, width, Glx.PbufferHeight, height, 0 };
            var pbuffer = Glx.glXCreatePbuffer(dpy.Handle, config.Handle, glx);
            if (pbuffer == IntPtr.Zero) { Fail(EglBadAlloc); return EglNoSurface; }
            return new EGLSurface { Handle = pbuffer, Width = width, Height = height, Window = window };
        }

        /// <summary>A pbuffer the size of the Surface's owner; EglSwapBuffers hands each frame to the Surface's consumer.</summary>
        public static EGLSurface EglCreateWindowSurface(EGLDisplay dpy, EGLConfig config, Java.Lang.Object win, int[] attrib_list, int offset)
        {
            // Only a Surface made with a size is accepted. A Surface built from a SurfaceTexture
            // has width 0, so it is rejected with EglBadSurface, though Android takes
            // SurfaceTexture windows.
            if (!(win is Android.Views.Surface surface) || surface.Width <= 0) { Fail(EglBadSurface); return EglNoSurface; }
            return CreatePbuffer(dpy, config, surface.Width, surface.Height, surface);
        }

        public static EGLSurface EglCreatePbufferSurface(EGLDisplay dpy, EGLConfig config, int[] attrib_list, int offset)
        {
            int w = 0, h = 0;
            for (int i = offset; attrib_list[i] != EglNone; i += 2)
            {
                if (attrib_list[i] == EglWidth) w = attrib_list[i + 1];
                if (attrib_list[i] == EglHeight) h = attrib_list[i + 1];
            }
            return CreatePbuffer(dpy, config, w, h, null);
        }

        public static bool EglDestroySurface(EGLDisplay dpy, EGLSurface surface)
        {
            if (surface.Handle == IntPtr.Zero) return Fail(EglBadSurface);
            Glx.glXDestroyPbuffer(dpy.Handle, surface.Handle);
            surface.Handle = IntPtr.Zero;
            return true;
        }

        public static bool EglQuerySurface(EGLDisplay dpy, EGLSurface surface, int attribute, int[] value, int offset)
        {
            if (surface.Handle == IntPtr.Zero) return Fail(EglBadSurface);
            // Only width and height are answered; any other attribute gives 0 instead of its value
            // or EglBadAttribute.
            value[offset] = attribute == EglWidth ? surface.Width : attribute == EglHeight ? surface.Height : 0;
            return true;
        }

        public static bool EglMakeCurrent(EGLDisplay dpy, EGLSurface draw, EGLSurface read, EGLContext ctx)
        {
            if (dpy.Handle == IntPtr.Zero) return Fail(EglNotInitialized);
            return Glx.glXMakeContextCurrent(dpy.Handle, draw.Handle, read.Handle, ctx.Handle) != 0 || Fail(EglBadMatch);
        }

        public static bool EglReleaseThread()
        {
            if (display != null) Glx.glXMakeContextCurrent(display.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return true;
        }

        /// <summary>Hands the drawn frame (read back bottom-up, RGBA) with its presentation time to the consumer of the window surface.</summary>
        public static bool EglSwapBuffers(EGLDisplay dpy, EGLSurface surface)
        {
            // No buffer swap takes place. glReadPixels reads the current context's read surface,
            // so this surface must be current, and a 1280x720 frame costs a 3,686,400-byte copy on
            // every call. A surface with no consumer just returns true.
            if (surface.Handle == IntPtr.Zero) return Fail(EglBadSurface);
            if (surface.Window?.Consumer != null)
            {
                var pixels = new byte[surface.Width * surface.Height * 4];
                GLES20.ReadPixels(surface.Width, surface.Height, pixels);
                surface.Window.Consumer(pixels, surface.PresentationTimeNs);
            }
            return true;
        }
    }

    public class EGLExt : Java.Lang.Object
    {
        public const int EglRecordableAndroid = 0x3142;

        public static bool EglPresentationTimeANDROID(EGLDisplay dpy, EGLSurface sur, long time)
        {
            sur.PresentationTimeNs = time;
            return true;
        }
    }

    static class Glx
    {
        public const int DoubleBuffer = 5, RedSize = 8, GreenSize = 9, BlueSize = 10, AlphaSize = 11, RgbaBit = 1, PbufferBit = 4,
            DrawableType = 0x8010, RenderType = 0x8011, PbufferHeight = 0x8040, PbufferWidth = 0x8041,
            ContextMajorVersion = 0x2091, ContextMinorVersion = 0x2092, ContextProfileMask = 0x9126, ContextEs2ProfileBit = 4;
        const string X11 = "libX11.so.6", GL = "libGL.so.1";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int ErrorHandler(IntPtr display, IntPtr errorEvent);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr CreateContextAttribsARB(IntPtr dpy, IntPtr config, IntPtr share, int direct, int[] attribs);
        static CreateContextAttribsARB createContextAttribs;

        [DllImport(X11)] public static extern int XInitThreads();
        [DllImport(X11)] public static extern IntPtr XOpenDisplay(string name);
        [DllImport(X11)] public static extern int XDefaultScreen(IntPtr dpy);
        [DllImport(X11)] public static extern int XFree(IntPtr data);
        [DllImport(X11)] public static extern IntPtr XSetErrorHandler(ErrorHandler handler);
        [DllImport(GL)] public static extern IntPtr glXChooseFBConfig(IntPtr dpy, int screen, int[] attribs, out int count);
        [DllImport(GL)] public static extern IntPtr glXCreatePbuffer(IntPtr dpy, IntPtr config, int[] attribs);
        [DllImport(GL)] public static extern void glXDestroyPbuffer(IntPtr dpy, IntPtr pbuffer);
        [DllImport(GL)] public static extern void glXDestroyContext(IntPtr dpy, IntPtr ctx);
        [DllImport(GL)] public static extern int glXMakeContextCurrent(IntPtr dpy, IntPtr draw, IntPtr read, IntPtr ctx);
        [DllImport(GL)] static extern IntPtr glXGetProcAddressARB(string name);

        public static IntPtr CreateContextAttribs(IntPtr dpy, IntPtr config, IntPtr share, int direct, int[] attribs)
        {
            createContextAttribs ??= Marshal.GetDelegateForFunctionPointer<CreateContextAttribsARB>(glXGetProcAddressARB("glXCreateContextAttribsARB"));
            return createContextAttribs(dpy, config, share, direct, attribs);
        }
    }
}
