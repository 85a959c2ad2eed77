/*
 * Binds an Android Surface to a new EGL display, OpenGL ES 2 context and window surface, so that
 * frames drawn with GLES can be pushed into that Surface with a presentation time. The constructor
 * does all EGL setup at once, so a built object already has its context and window surface.
 * Callers then use MakeCurrent before drawing, SetPresentationTimeUs to stamp the frame, and
 * SwapBuffers to submit it. Dispose tears the EGL objects down and, if asked at construction,
 * releases the Surface as well.
 */
using System;
using Android.Media;
using Android.Opengl;
using Android.Views;


namespace Telrovel.Droid.Services
{
    public class InputSurface : IDisposable
    {
        public Surface Surface { get; protected set; }

        /// <summary>
        /// When true, Dispose also calls Release on Surface; the one-argument constructor sets it
        /// to true.
        /// </summary>
        public bool doReleaseSurface { get; protected set; }

        /// <summary>
        /// These start as the EGL "no" handles and Dispose puts them back, which is the state that
        /// MakeCurrent and Dispose test against.
        /// </summary>
        EGLDisplay eglDisplay = EGL14.EglNoDisplay;
        EGLContext eglContext = EGL14.EglNoContext;
        EGLSurface eglSurface = EGL14.EglNoSurface;

        /// <summary>
        /// EglChooseConfig fills this in EGLSetup, and CreateEGLSurface reads it again, so the
        /// context and the window surface share one config.
        /// </summary>
        EGLConfig[] eglConfigs = new EGLConfig[1];


        public InputSurface(Surface surface, bool release)
        {
            Surface = surface;
            doReleaseSurface = release;

            EGLSetup();
        }

        public InputSurface(Surface surface) : this(surface, true)
        { }

        public void MakeCurrent()
        {
            // Dispose resets eglSurface to EglNoSurface, so this rejects use after disposal.
            if (eglSurface == EGL14.EglNoSurface)
            {
                throw new Exception("MakeCurrent but we don't have a surface?!");
            }


            // The same EGL surface is bound for both drawing and reading.
            if(!EGL14.EglMakeCurrent(eglDisplay, eglSurface, eglSurface, eglContext))
            {
                throw new Exception("InputSurface.MakeCurrent failed");
            }
        }

        public bool SwapBuffers()
        {
            // A failed swap is logged with its EGL error code and reported as false rather than
            // thrown, so the caller decides whether to go on.
            if(!EGL14.EglSwapBuffers(eglDisplay, eglSurface))
            {
                Console.WriteLine("EglSwapBuffers error " + EGL14.EglGetError());
                return false;
            }

            return true;
        }

        public void SetPresentationTimeUs(long presentationTimeUs)
        {
            // EGL takes nanoseconds, so microseconds are multiplied by 1000; for example, 33333 µs
            // becomes 33,333,000 ns. The stamp applies to the frame that the next SwapBuffers
            // submits.
            EGLExt.EglPresentationTimeANDROID(eglDisplay, eglSurface, presentationTimeUs * 1000);
        }

        private void EGLSetup()
        {
            eglDisplay = EGL14.EglGetDisplay(EGL14.EglDefaultDisplay);
            if (eglDisplay == EGL14.EglNoDisplay)
            {
                throw new Exception("Unable to get EGL display");
            }

            int[] version = new int[2];

            if(!EGL14.EglInitialize(eglDisplay, version, 0, version, 1))
            {
                throw new Exception("Unable to init EGL");
            }

            // Asks for 8-bit RGB, ES 2 rendering and EglRecordableAndroid, the Android attribute
            // for configs whose output can be recorded.
            int[] configArray = {
                EGL14.EglRedSize, 8,
                EGL14.EglGreenSize, 8,
                EGL14.EglBlueSize, 8,
                EGL14.EglRenderableType, EGL14.EglOpenglEs2Bit,
                EGLExt.EglRecordableAndroid, 1,
                EGL14.EglNone
            };

            int[] nConfigs = new int[1];
            if(!EGL14.EglChooseConfig(eglDisplay, configArray, 0, eglConfigs, 0, eglConfigs.Length, nConfigs, 0))
            {
                throw new Exception("Unable to find RBG888+recordable config");
            }

            // The context is unshared (EglNoContext) and requests client version 2 to match the ES
            // 2 config.
            eglContext = EGL14.EglCreateContext(eglDisplay, eglConfigs[0], EGL14.EglNoContext, new[] { EGL14.EglContextClientVersion, 2, EGL14.EglNone }, 0);
            if(EGL14.EglGetError() != EGL14.EglSuccess || eglContext == EGL14.EglNoContext)
            {
                throw new Exception("Error creating EGL context");
            }

            CreateEGLSurface();
            // Width and Height query the EGL surface, so this line relies on CreateEGLSurface
            // having succeeded.
            Console.WriteLine("Surface size: " + Width + "x" + Height);
        }

         private void CreateEGLSurface()
        {
            eglSurface = EGL14.EglCreateWindowSurface(eglDisplay, eglConfigs[0], Surface, new[] { EGL14.EglNone }, 0);
            if(EGL14.EglGetError () != EGL14.EglSuccess || eglSurface == EGL14.EglNoSurface)
            {
                throw new Exception("Error creating EGL surface");
            }
        }

        /// <summary>
        /// Surface and context are destroyed before the thread is released and the display
        /// terminated; all handles are then reset.
        /// </summary>
        public void Dispose()
        {
            if(eglDisplay != EGL14.EglNoDisplay){
                EGL14.EglDestroySurface(eglDisplay, eglSurface);
                EGL14.EglDestroyContext(eglDisplay, eglContext);
                EGL14.EglReleaseThread();
                EGL14.EglTerminate(eglDisplay);
            }

            if(doReleaseSurface){
                // Null after an earlier Dispose.
                Surface?.Release();
            }

            eglDisplay = EGL14.EglNoDisplay;
            eglContext = EGL14.EglNoContext;
            eglSurface = EGL14.EglNoSurface;
            Surface = null;
        }

        /// <summary>
        /// EGL is queried on every read and the value is not cached; the query's return value is
        /// not checked.
        /// </summary>
        public int Width
        {
            get
            {
                int[] v = new int[1];
                EGL14.EglQuerySurface(eglDisplay, eglSurface, EGL14.EglWidth, v, 0);
                return v[0];
            }
        }

        public int Height
        {
            get
            {
                int[] v = new int[1];
                EGL14.EglQuerySurface(eglDisplay, eglSurface, EGL14.EglHeight, v, 0);
                return v[0];
            }
        }
    }
}
