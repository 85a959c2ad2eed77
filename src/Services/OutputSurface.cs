/*
 * Turns frames written into an Android Surface into a GL external texture and draws them as a
 * fullscreen quad, blended with a second RGBA overlay texture. OutputSurface builds a
 * TextureRenderer, wraps the renderer's video texture in a SurfaceTexture, and exposes a Surface
 * on it for a producer to write into. Frame-available callbacks arrive on a handler thread and
 * release a one-slot semaphore. AwaitNewImage waits on that semaphore and latches the frame with
 * UpdateTexImage, after which DrawImage has the renderer draw. The renderer makes its GL calls on
 * whatever context is current on the calling thread, so construction, AwaitNewImage, DrawImage and
 * Dispose belong on that thread.
 */
using System;
using Android.Graphics;
using Android.Opengl;
using Android.Views;
using Java.Lang;
using Java.Nio;
using System.Threading;
using Android.OS;

namespace Telrovel.Droid.Services
{
    public class OutputSurface : Java.Lang.Object, SurfaceTexture.IOnFrameAvailableListener
    {
        /// <summary>
        /// This is the producer side: anything written here reaches VideoFrameTextureId only after
        /// AwaitNewImage calls UpdateTexImage.
        /// </summary>
        public Surface Surface { get; protected set; }

        SurfaceTexture SurfaceTexture;
        /// <summary>
        /// Set only when Setup has to create its own callback thread; Dispose then quits it.
        /// </summary>
        HandlerThread frameAvailableHandlerThread;
        public TextureRenderer Renderer { get; private set; }

        EGLDisplay eglDisplay = EGL14.EglNoDisplay;
        EGLContext eglContext = EGL14.EglNoContext;
        EGLSurface eglSurface = EGL14.EglNoSurface;

        /// <summary>
        /// Capacity is one: a second frame arriving before AwaitNewImage consumes the first is
        /// latched by the same UpdateTexImage, so it does not release the semaphore again.
        /// </summary>
        readonly SemaphoreSlim FrameAvailableSemaphore = new SemaphoreSlim(0, 1);


        public OutputSurface(int width, int height)
        {
            // This object becomes the frame listener and gets its own callback thread.
            Setup(null, null, width, height);
        }

        /// <summary>
        /// With a caller-supplied listener, this object's OnFrameAvailable is not registered, so
        /// AwaitNewImage returns false after its timeout unless that listener calls
        /// OnFrameAvailable itself.
        /// </summary>
        public OutputSurface(SurfaceTexture.IOnFrameAvailableListener frameAvailableListener, Handler handler, int width, int height)
        {
            Setup(frameAvailableListener, handler, width, height);
        }

        void Setup(SurfaceTexture.IOnFrameAvailableListener frameAvailableListener, Handler handler, int width, int height)
        {
            // Surface that TextureRenderer will draw to
            Renderer = new TextureRenderer(width, height);

            // The SurfaceTexture feeds the renderer's external OES texture, so the renderer has to
            // exist first.
            SurfaceTexture = new SurfaceTexture(Renderer.VideoFrameTextureId);
            if (frameAvailableListener == null)
            {
                frameAvailableListener = this;
            }

            if (handler == null)
            {
                // To create new Looper on HandlerThread
                frameAvailableHandlerThread = new HandlerThread("frameAvailList");
                frameAvailableHandlerThread.Start();
                // Callbacks then run on the new thread's looper rather than on the thread that
                // built this object, which is why they reach AwaitNewImage through the semaphore.
                handler = new Handler(frameAvailableHandlerThread.Looper);
            }

            SurfaceTexture.SetOnFrameAvailableListener(frameAvailableListener, handler);

            Surface = new Surface(SurfaceTexture);
        }

        [Obsolete]
        void EGLSetup(int width, int height)
        {
            eglDisplay = EGL14.EglGetDisplay(EGL14.EglDefaultDisplay);
            if (eglDisplay == EGL14.EglNoDisplay)
            {
                throw new System.Exception("Unable to get EGL display");
            }

            int[] version = new int[2];
            if (!EGL14.EglInitialize(eglDisplay, version, 0, version, 1))
            {
                throw new System.Exception("Unable to init EGL");
            }

            int[] configArray = {
                EGL14.EglRedSize, 8,
                EGL14.EglGreenSize, 8,
                EGL14.EglBlueSize, 8,
                EGL14.EglRenderableType, EGL14.EglOpenglEs2Bit,
                EGL14.EglSurfaceType, EGL14.EglPbufferBit,
                EGL14.EglNone
            };

            EGLConfig[] configs = new EGLConfig[1];
            int[] nConfigs = new int[1];
            if (!EGL14.EglChooseConfig(eglDisplay, configArray, 0, configs, 0, configs.Length, nConfigs, 0))
            {
                throw new System.Exception("Unable to find RBG888+recordable config");
            }

            eglContext = EGL14.EglCreateContext(eglDisplay, configs[0], EGL14.EglNoContext, new[] { EGL14.EglContextClientVersion, 2, EGL14.EglNone }, 0);

            if (EGL14.EglGetError() != EGL14.EglSuccess || eglContext == EGL14.EglNoContext)
            {
                throw new System.Exception("Error creating EGL context");
            }

            // Not play surface, just used for output
            eglSurface = EGL14.EglCreatePbufferSurface(eglDisplay, configs[0], new int[] { EGL14.EglWidth, width, EGL14.EglHeight, height, EGL14.EglNone }, 0);

            if (EGL14.EglGetError() != EGL14.EglSuccess || eglSurface == EGL14.EglNoSurface)
            {
                throw new System.Exception("Error creatign EGL surface");
            }
        }

        public void MakeCurrent()
        {
            if (!EGL14.EglMakeCurrent(eglDisplay, eglSurface, eglSurface, eglContext))
            {
                throw new System.Exception("InputSurface.MakeCurrent failed");
            }
        }

        public bool AwaitNewImage()
        {
            // The timeout is 2000 ms. UpdateTexImage replaces the texture contents with the newest
            // queued frame and has to run where the GL context that owns the texture is current.
            if (FrameAvailableSemaphore.Wait(2000))
            {
                SurfaceTexture.UpdateTexImage();
                return true;
            }

            // Wait timeout, happen
            Console.WriteLine("Ouput surface lockup!");
            // A false return means no frame arrived in time, and the texture still holds the
            // previous image.
            return false;
        }

        public void DrawImage()
        {
            // Draws whatever image the last UpdateTexImage latched, so calling it again without a
            // new AwaitNewImage redraws the same frame.
            Renderer.DrawFrame(SurfaceTexture);
        }

        /// <summary>
        /// Tears down in dependency order: the EGL handles when they are set, then the producer
        /// Surface, the SurfaceTexture, the renderer's GL objects and finally the callback thread.
        /// Each field is reset or nulled after release, so a repeat call skips those steps.
        /// </summary>
        public new void Dispose()
        {
            if (eglDisplay != EGL14.EglNoDisplay)
            {
                if(eglSurface != EGL14.EglNoSurface)
                {
                    EGL14.EglDestroySurface(eglDisplay, eglSurface);
                    eglSurface.Dispose();
                    eglSurface = EGL14.EglNoSurface;
                }

                if (eglContext != EGL14.EglNoContext)
                {
                    EGL14.EglDestroyContext(eglDisplay, eglContext);
                    eglContext.Dispose();
                    eglContext = EGL14.EglNoContext;
                }

                EGL14.EglTerminate(eglDisplay);
                eglDisplay.Dispose();

                eglDisplay = EGL14.EglNoDisplay;
                EGL14.EglReleaseThread();
            }

            if (Surface != null)
            {
                Surface.Release();
                Surface = null;
            }

            if (SurfaceTexture != null)
            {
                SurfaceTexture.Dispose();
                SurfaceTexture = null;
            }

            if (Renderer != null)
            {
                Renderer.Dispose();
                Renderer = null;
            }

            if (frameAvailableHandlerThread != null)
            {
                // QuitSafely lets callbacks that are already due run before the looper stops.
                frameAvailableHandlerThread.QuitSafely();
                frameAvailableHandlerThread = null;
            }

            base.Dispose();
        }

        public void OnFrameAvailable(SurfaceTexture surfaceTexture)
        {
            // Only this callback thread releases, so the count cannot fill up between check and release.
            if (FrameAvailableSemaphore.CurrentCount == 0)
                FrameAvailableSemaphore.Release();
        }

        public long GetTimestamp()
        {
            // The value is in nanoseconds for the frame latched by the most recent UpdateTexImage,
            // so it is meaningful only after AwaitNewImage has returned true.
            return SurfaceTexture.Timestamp;
        }
    }

    /// <summary>
    /// Compiles a two-sampler shader program, owns the video and overlay textures, and draws one
    /// fullscreen quad per frame into the default framebuffer.
    /// </summary>
    public class TextureRenderer : System.IDisposable
    {
        /// <summary>
        /// A direct buffer in native byte order, so GL can read the client-side vertex data;
        /// DrawFrame moves its position to pick either positions or UVs.
        /// </summary>
        FloatBuffer TriangleVerticesBuffer;

        const string VERTEX_SHADER =
            "uniform mat4 uMVPMatrix;\n" +
                "attribute vec4 aPosition;\n" +
                "attribute vec4 aTextureCoord;\n" +
                "varying vec2 vTextureCoord;\n" +
                "void main() {\n" +
                "  gl_Position = uMVPMatrix * aPosition;\n" +
                "  vTextureCoord = aTextureCoord.xy;\n" +
                "}\n";

        /// <summary>
        /// Each pixel is the video colour mixed toward the overlay colour by the overlay's alpha,
        /// and output alpha is always 1. For example, with overlay alpha 0.25, a video red of 1.0
        /// and an overlay red of 0.0 give 0.75.
        /// </summary>
        const string FRAGMENT_SHADER =
            "#extension GL_OES_EGL_image_external : require\n" +
                "precision mediump float;\n" +
                "varying vec2 vTextureCoord;\n" +
                "uniform samplerExternalOES sTexture;\n" +
                "uniform sampler2D uOverlay;\n" +
                "void main() {\n" +
                "  vec4 overlay = texture2D(uOverlay, vTextureCoord);\n" +
                "  vec3 video = texture2D(sTexture, vTextureCoord).xyz;\n" +
                "  vec3 fin = mix(video, overlay.xyz, overlay.w);\n" +
                "  gl_FragColor = vec4(fin, 1.0); \n" +
                "}\n";

        int glProgram = -1;
        int glVertexShader = -1;
        int glFragmentShader = -1;

        float[] MVPMatrix = new float[16];
        int Program = -1;

        int Width, Height;

        int uMVPMatrixHandle = -1;
        int aPositionHandle = -1;
        int aTextureCoordHandle = -1;

        int sTextureHandle = -1;
        int uOverlayHandle = -1;

        public int VideoFrameTextureId { get; private set; } = -12345;
        public int OverlayTextureId { get; private set; } = -12346;

        const int FLOAT_BSIZE = 4;

        // Positions and texture coordinates for a fullscreen quad
        static readonly float[] TriangleVerticesData = {
            -1.0f, -1.0f, 0.0f, 0.0f, 1.0f,
             1.0f, -1.0f, 0.0f, 1.0f, 1.0f,
            -1.0f,  1.0f, 0.0f, 0.0f, 0.0f,
             1.0f,  1.0f, 0.0f, 1.0f, 0.0f,
        };
        /// <summary>
        /// Each vertex is five floats (x, y, z, u, v), so the stride is 20 bytes and UVs start at
        /// float index 3, which is byte 12. The corners run bottom-left, bottom-right, top-left,
        /// top-right to form a two-triangle strip, and v goes from 1 at y=-1 to 0 at y=+1.
        /// </summary>
        static int TRIANGLE_VERTICES_DATA_STRIDE_BYTES = 5 * FLOAT_BSIZE;
        static int TRIANGLE_VERTICES_DATA_POS_OFFSET = 0;
        static int TRIANGLE_VERTICES_DATA_UV_OFFSET = 3;

        public TextureRenderer(int width, int height)
        {
            Width = width;
            Height = height;
            // Load and process vertex data.
            TriangleVerticesBuffer = ByteBuffer
                .AllocateDirect(TriangleVerticesData.Length * FLOAT_BSIZE)
                .Order(ByteOrder.NativeOrder())
                .AsFloatBuffer();

            // Put leaves the position at the end of the data, so it is rewound to 0.
            TriangleVerticesBuffer.Put(TriangleVerticesData).Position(0);

            // Create program, vertex shader and fragment shader
            Program = CreateProgram(VERTEX_SHADER, FRAGMENT_SHADER);
            if (Program == 0)
            {
                throw new System.Exception("Cannot create GL program");
            }

            // Get handles to attributes and uniforms
            aPositionHandle = GLES20.GlGetAttribLocation(Program, "aPosition");
            aTextureCoordHandle = GLES20.GlGetAttribLocation(Program, "aTextureCoord");
            uMVPMatrixHandle = GLES20.GlGetUniformLocation(Program, "uMVPMatrix");

            // A location of -1 means the name is not an active attribute or uniform in the linked
            // program, so renaming or dropping a shader variable requires changing these lookups
            // too.
            if (aPositionHandle == -1 || aTextureCoordHandle == -1 || uMVPMatrixHandle == -1)
            {
                throw new System.Exception("Could not create handles to GL program");
            }

            sTextureHandle = GLES20.GlGetUniformLocation(Program, "sTexture");
            uOverlayHandle = GLES20.GlGetUniformLocation(Program, "uOverlay");

            if (sTextureHandle == -1 || uOverlayHandle == -1)
            {
                throw new System.Exception("Could not create texture handles to GL program");
            }

            // Create 2 textures!
            int[] textures = new int[2];
            // Texture unit 0 holds the external video texture and unit 1 the overlay, and
            // DrawFrame binds the same units.
            GLES20.GlGenTextures(2, textures, 0);

            // Video texture
            VideoFrameTextureId = textures[0];

            GLES20.GlActiveTexture(GLES20.GlTexture0);
            GLES20.GlBindTexture(GLES11Ext.GlTextureExternalOes, VideoFrameTextureId);
            AssertGlError("binding video frame texture");
            // External OES textures allow only CLAMP_TO_EDGE wrapping, which these parameters use.
            GLES20.GlTexParameterf(GLES11Ext.GlTextureExternalOes, GLES20.GlTextureMinFilter, (float)GLES20.GlNearest);
            GLES20.GlTexParameterf(GLES11Ext.GlTextureExternalOes, GLES20.GlTextureMagFilter, (float)GLES20.GlLinear);
            GLES20.GlTexParameteri(GLES11Ext.GlTextureExternalOes, GLES20.GlTextureWrapS, GLES20.GlClampToEdge);
            GLES20.GlTexParameteri(GLES11Ext.GlTextureExternalOes, GLES20.GlTextureWrapT, GLES20.GlClampToEdge);

            // Overlay texture
            OverlayTextureId = textures[1];

            GLES20.GlActiveTexture(GLES20.GlTexture1);
            GLES20.GlBindTexture(GLES20.GlTexture2d, OverlayTextureId);
            AssertGlError("binding overlay texture");

            // Nullptr, placehodler data to just allocate mem
            GLES20.GlTexImage2D(GLES20.GlTexture2d, 0, GLES30.GlRgba8, Width, Height, 0, GLES20.GlRgba, GLES20.GlUnsignedByte, null);
            // The storage is Width by Height RGBA8, with undefined contents until something
            // uploads into OverlayTextureId; the shader uses its alpha channel as the blend
            // weight.
            AssertGlError("tex image");

            GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureMinFilter, (float)GLES20.GlNearest);
            GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureMagFilter, (float)GLES20.GlLinear);
            GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureWrapS, GLES20.GlClampToEdge);
            GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureWrapT, GLES20.GlClampToEdge);

            AssertGlError("setting texture parameters");
        }

        int LoadShader(int type, string source)
        {
            // GlGetError also returns error flags left by earlier calls, so a stale error makes
            // this throw as well.
            int shader = GLES20.GlCreateShader(type);

            if(GLES20.GlGetError() != GLES20.GlNoError)
            {
                throw new System.Exception("Error loading shader");
            }

            GLES20.GlShaderSource(shader, source);
            GLES20.GlCompileShader(shader);

            // Check status
            int[] hasCompiled = new int[1];
            GLES20.GlGetShaderiv(shader, GLES20.GlCompileStatus, hasCompiled, 0);
            // On failure the info log is printed and the shader deleted before throwing, so a
            // failed load leaves no shader object behind.
            if(hasCompiled[0] == GLES20.GlFalse)
            {
                Console.WriteLine("Error compiling shader " + type + "\nInfo log: " + GLES20.GlGetShaderInfoLog(shader));
                GLES20.GlDeleteShader(shader);
                throw new System.Exception("Error compiling shader");
            }

            return shader;
        }

        int CreateProgram(string vertexShaderSource, string fragmentShaderSource)
        {
            // Shader and program ids are kept in fields so that Dispose can detach and delete
            // them.
            glVertexShader = LoadShader(GLES20.GlVertexShader, vertexShaderSource);
            glFragmentShader = LoadShader(GLES20.GlFragmentShader, fragmentShaderSource);
            if(glVertexShader == 0 || glFragmentShader == 0)
            {
                throw new System.Exception("Error creating shaders!");
            }

            glProgram = GLES20.GlCreateProgram();
            AssertGlError("creating shaders program");

            GLES20.GlAttachShader(glProgram, glVertexShader);
            AssertGlError("attaching vertex shader to program");

            GLES20.GlAttachShader(glProgram, glFragmentShader);
            AssertGlError("attaching fragment shader to program");

            GLES20.GlLinkProgram(glProgram);

            int[] linkStatus = new int[1];
            GLES20.GlGetProgramiv(glProgram, GLES20.GlLinkStatus, linkStatus, 0);
            // A failed link is logged with the program info log, and the program is deleted before
            // throwing.
            if(linkStatus[0] != GLES20.GlTrue){
                Console.WriteLine("Error linking shaders program\n" + GLES20.GlGetProgramInfoLog(glProgram));
                GLES20.GlDeleteProgram(glProgram);
                throw new System.Exception("Error linking shaders program");
            }

            return glProgram;
        }

        /// <summary>
        /// Sets state that other users of the same context may have changed back to what DrawFrame
        /// expects: blending off, since the shader does its own mix; the default framebuffer as the
        /// target; and no bound array or element buffers, which GlVertexAttribPointer with a client
        /// FloatBuffer requires.
        /// </summary>
        void ResetGlContext()
        {
            GLES20.GlDisable(GLES20.GlBlend);
            AssertGlError("GlDisable GlBlend");

            GLES20.GlPixelStorei(GLES20.GlUnpackAlignment, 4);
            AssertGlError("GlPixelStorei");

            GLES20.GlBindFramebuffer(GLES20.GlFramebuffer, 0);
            AssertGlError("GlBindFramebuffer");

            GLES20.GlUseProgram(0);
            AssertGlError("GlUseProgram");

            GLES20.GlBindBuffer(GLES20.GlElementArrayBuffer, 0);
            AssertGlError("GlElementArrayBuffer");

            GLES20.GlBindBuffer(GLES20.GlArrayBuffer, 0);
            AssertGlError("GlBindBuffer");

            GLES20.GlEnable(GLES20.GlDither);
            AssertGlError("GlEnable dither");
        }

        internal void DrawFrame(SurfaceTexture surfaceTexture)
        {
            ResetGlContext();

            AssertGlError("before drawing a frame");

            GLES20.GlClearColor(0.0f, 1.0f, 0.0f, 0.0f);
            GLES20.GlClear(GLES20.GlColorBufferBit | GLES20.GlDepthBufferBit);

            GLES20.GlUseProgram(Program);
            AssertGlError("trying to use pogram");

            // Sampler uniforms take texture unit numbers, not texture ids: 0 and 1 match the
            // GlActiveTexture units bound below.
            GLES20.GlUniform1i(sTextureHandle, 0);
            GLES20.GlUniform1i(uOverlayHandle, 1);

            // Prepare textures
            GLES20.GlActiveTexture(GLES20.GlTexture0);
            GLES20.GlBindTexture(GLES11Ext.GlTextureExternalOes, VideoFrameTextureId);
            AssertGlError("bind video texture");

            GLES20.GlActiveTexture(GLES20.GlTexture1);
            GLES20.GlBindTexture(GLES20.GlTexture2d, OverlayTextureId);
            AssertGlError("bind overlay texture");

            // Set vertices
            TriangleVerticesBuffer.Position(TRIANGLE_VERTICES_DATA_POS_OFFSET);
            // Three floats per position, starting at float 0 and stepping 20 bytes per vertex.
            GLES20.GlVertexAttribPointer(aPositionHandle, 3, GLES20.GlFloat, false, TRIANGLE_VERTICES_DATA_STRIDE_BYTES, TriangleVerticesBuffer);
            AssertGlError("setting position vertices data");

            GLES20.GlEnableVertexAttribArray(aPositionHandle);
            AssertGlError("enabling position attribute handle");

            // set tex coords
            TriangleVerticesBuffer.Position(TRIANGLE_VERTICES_DATA_UV_OFFSET);
            // With the position at float 3, GL reads u and v from byte 12 of each vertex.
            GLES20.GlVertexAttribPointer(aTextureCoordHandle, 2, GLES20.GlFloat, false, TRIANGLE_VERTICES_DATA_STRIDE_BYTES, TriangleVerticesBuffer);
            AssertGlError("setting texture coordinates data");

            GLES20.GlEnableVertexAttribArray(aTextureCoordHandle);
            AssertGlError("enabling texture coordinates attribute handle");

            // An identity matrix, so vertex positions reach clip space unchanged and the quad
            // spans the full viewport.
            global::Android.Opengl.Matrix.SetIdentityM(MVPMatrix, 0);
            GLES20.GlUniformMatrix4fv(uMVPMatrixHandle, 1, false, MVPMatrix, 0);

            // Four vertices drawn as a triangle strip make the quad's two triangles.
            GLES20.GlDrawArrays(GLES20.GlTriangleStrip, 0, 4);
            AssertGlError("drawing arrays");

            // Blocks until the GPU has finished this draw.
            GLES20.GlFinish();
        }

        void AssertGlError(string infoText = null)
        {
            // Reads one pending error flag, and any code other than GlNoError becomes an exception
            // tagged with infoText.
            int error = GLES20.GlGetError();
            if (error != GLES20.GlNoError)
            {
                throw new System.Exception("GL Error " + error + " " + infoText);
            }
        }

        /// <summary>
        /// Needs the same GL context current, because the deletions act on it. Shaders are detached
        /// before they are deleted, and shader and program ids are reset to -1, so a second call
        /// skips those steps.
        /// </summary>
        public void Dispose()
        {
            TriangleVerticesBuffer.Dispose();
            TriangleVerticesBuffer = null;

            GLES20.GlDeleteTextures(2, new int[] { VideoFrameTextureId, OverlayTextureId }, 0);

            if (glProgram > -1 )
            {
                if(glVertexShader > -1)
                {
                    GLES20.GlDetachShader(glProgram, glVertexShader);
                    GLES20.GlDeleteShader(glVertexShader);
                    glVertexShader = -1;
                }

                if(glFragmentShader > -1)
                {
                    GLES20.GlDetachShader(glProgram, glFragmentShader);
                    GLES20.GlDeleteShader(glFragmentShader);
                    glFragmentShader = -1;
                }

                GLES20.GlDeleteProgram(glProgram);
                glProgram = -1;
            }
        }
    }
}
