// Stand-in for Android.Opengl's GLES20/GLES11Ext/GLES30/Matrix: the GLES calls go to Mesa's libGLESv2 on the current (GLX) context.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Android.Opengl
{
    public unsafe class GLES20 : Java.Lang.Object
    {
        public const int GlNoError = 0, GlFalse = 0, GlTrue = 1, GlTriangleStrip = 5, GlDepthBufferBit = 0x100, GlColorBufferBit = 0x4000,
            GlBlend = 0x0BE2, GlDither = 0x0BD0, GlUnpackAlignment = 0x0CF5, GlTexture2d = 0x0DE1, GlUnsignedByte = 0x1401, GlFloat = 0x1406,
            GlRgba = 0x1908, GlNearest = 0x2600, GlLinear = 0x2601, GlTextureMagFilter = 0x2800, GlTextureMinFilter = 0x2801,
            GlTextureWrapS = 0x2802, GlTextureWrapT = 0x2803, GlClampToEdge = 0x812F, GlTexture0 = 0x84C0, GlTexture1 = 0x84C1,
            GlArrayBuffer = 0x8892, GlElementArrayBuffer = 0x8893, GlFragmentShader = 0x8B30, GlVertexShader = 0x8B31,
            GlCompileStatus = 0x8B81, GlLinkStatus = 0x8B82, GlFramebuffer = 0x8D40;
        const string Lib = "libGLESv2.so.2";

        [DllImport(Lib, EntryPoint = "glActiveTexture")] public static extern void GlActiveTexture(int texture);
        [DllImport(Lib, EntryPoint = "glAttachShader")] public static extern void GlAttachShader(int program, int shader);
        [DllImport(Lib, EntryPoint = "glBindBuffer")] public static extern void GlBindBuffer(int target, int buffer);
        [DllImport(Lib, EntryPoint = "glBindFramebuffer")] public static extern void GlBindFramebuffer(int target, int framebuffer);
        [DllImport(Lib, EntryPoint = "glBindTexture")] public static extern void GlBindTexture(int target, int texture);
        [DllImport(Lib, EntryPoint = "glClear")] public static extern void GlClear(int mask);
        [DllImport(Lib, EntryPoint = "glClearColor")] public static extern void GlClearColor(float red, float green, float blue, float alpha);
        [DllImport(Lib, EntryPoint = "glCompileShader")] public static extern void GlCompileShader(int shader);
        [DllImport(Lib, EntryPoint = "glCreateProgram")] public static extern int GlCreateProgram();
        [DllImport(Lib, EntryPoint = "glCreateShader")] public static extern int GlCreateShader(int type);
        [DllImport(Lib, EntryPoint = "glDeleteProgram")] public static extern void GlDeleteProgram(int program);
        [DllImport(Lib, EntryPoint = "glDeleteShader")] public static extern void GlDeleteShader(int shader);
        [DllImport(Lib, EntryPoint = "glDetachShader")] public static extern void GlDetachShader(int program, int shader);
        [DllImport(Lib, EntryPoint = "glDisable")] public static extern void GlDisable(int cap);
        [DllImport(Lib, EntryPoint = "glDrawArrays")] public static extern void GlDrawArrays(int mode, int first, int count);
        [DllImport(Lib, EntryPoint = "glEnable")] public static extern void GlEnable(int cap);
        [DllImport(Lib, EntryPoint = "glEnableVertexAttribArray")] public static extern void GlEnableVertexAttribArray(int index);
        [DllImport(Lib, EntryPoint = "glFinish")] public static extern void GlFinish();
        [DllImport(Lib, EntryPoint = "glGetAttribLocation")] public static extern int GlGetAttribLocation(int program, string name);
        [DllImport(Lib, EntryPoint = "glGetError")] public static extern int GlGetError();
        [DllImport(Lib, EntryPoint = "glGetUniformLocation")] public static extern int GlGetUniformLocation(int program, string name);
        [DllImport(Lib, EntryPoint = "glLinkProgram")] public static extern void GlLinkProgram(int program);
        [DllImport(Lib, EntryPoint = "glPixelStorei")] public static extern void GlPixelStorei(int pname, int param);
        [DllImport(Lib, EntryPoint = "glTexParameterf")] public static extern void GlTexParameterf(int target, int pname, float param);
        [DllImport(Lib, EntryPoint = "glTexParameteri")] public static extern void GlTexParameteri(int target, int pname, int param);
        [DllImport(Lib, EntryPoint = "glUniform1i")] public static extern void GlUniform1i(int location, int x);
        [DllImport(Lib, EntryPoint = "glUseProgram")] public static extern void GlUseProgram(int program);

        [DllImport(Lib)] static extern void glDeleteTextures(int n, int* textures);
        [DllImport(Lib)] static extern void glGenTextures(int n, int* textures);
        [DllImport(Lib)] static extern void glGetProgramiv(int program, int pname, int* value);
        [DllImport(Lib)] static extern void glGetShaderiv(int shader, int pname, int* value);
        [DllImport(Lib)] static extern void glGetProgramInfoLog(int program, int size, out int length, byte[] log);
        [DllImport(Lib)] static extern void glGetShaderInfoLog(int shader, int size, out int length, byte[] log);
        [DllImport(Lib)] static extern void glShaderSource(int shader, int count, string[] sources, int[] lengths);
        [DllImport(Lib)] static extern void glTexImage2D(int target, int level, int internalformat, int width, int height, int border, int format, int type, byte* pixels);
        [DllImport(Lib)] static extern void glUniformMatrix4fv(int location, int count, bool transpose, float* value);
        [DllImport(Lib)] static extern void glVertexAttribPointer(int index, int size, int type, bool normalized, int stride, IntPtr pointer);
        [DllImport(Lib)] static extern void glReadPixels(int x, int y, int width, int height, int format, int type, byte* pixels);

        public static void GlDeleteTextures(int n, int[] textures, int offset) { fixed (int* p = &textures[offset]) glDeleteTextures(n, p); }
        public static void GlGenTextures(int n, int[] textures, int offset) { fixed (int* p = &textures[offset]) glGenTextures(n, p); }
        public static void GlGetProgramiv(int program, int pname, int[] @params, int offset) { fixed (int* p = &@params[offset]) glGetProgramiv(program, pname, p); }
        public static void GlGetShaderiv(int shader, int pname, int[] @params, int offset) { fixed (int* p = &@params[offset]) glGetShaderiv(shader, pname, p); }
        public static void GlUniformMatrix4fv(int location, int count, bool transpose, float[] value, int offset) { fixed (float* p = &value[offset]) glUniformMatrix4fv(location, count, transpose, p); }

        public static string GlGetProgramInfoLog(int program)
        {
            var log = new byte[4096];
            // GL writes at most 4095 characters plus a terminator into the 4096-byte buffer, so
            // longer logs come back cut short.
            glGetProgramInfoLog(program, log.Length, out int n, log);
            return System.Text.Encoding.UTF8.GetString(log, 0, n);
        }

        public static string GlGetShaderInfoLog(int shader)
        {
            var log = new byte[4096];
            glGetShaderInfoLog(shader, log.Length, out int n, log);
            return System.Text.Encoding.UTF8.GetString(log, 0, n);
        }

        public static void GlShaderSource(int shader, string @string) => glShaderSource(shader, 1, new[] { @string }, null);

        public static void GlTexImage2D(int target, int level, int internalformat, int width, int height, int border, int format, int type, Java.Nio.Buffer pixels)
        {
            var bytes = pixels == null ? null : Java.Nio.Buffer.RemainingBytes(pixels);
            fixed (byte* p = bytes) glTexImage2D(target, level, internalformat, width, height, border, format, type, p);
        }

        // Client-side arrays are read at draw time, so each attribute's data is copied to memory GL can keep pointing at.
        static readonly Dictionary<int, IntPtr> attribData = new Dictionary<int, IntPtr>();

        /// <summary>
        /// The buffer's remaining bytes are copied once, here, so later writes to the buffer are
        /// not seen by GL, unlike Android, where GL reads the buffer's own memory at draw time. The
        /// block for an index is freed only when that index is set again.
        /// </summary>
        public static void GlVertexAttribPointer(int indx, int size, int type, bool normalized, int stride, Java.Nio.Buffer ptr)
        {
            var bytes = Java.Nio.Buffer.RemainingBytes(ptr);
            lock (attribData)
            {
                if (attribData.TryGetValue(indx, out var old)) Marshal.FreeHGlobal(old);
                var mem = attribData[indx] = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, mem, bytes.Length);
                glVertexAttribPointer(indx, size, type, normalized, stride, mem);
            }
        }

        /// <summary>
        /// This is not part of Android's GLES20. EglSwapBuffers uses it to read the whole frame
        /// from the origin, with rows bottom-up as GL stores them.
        /// </summary>
        internal static void ReadPixels(int width, int height, byte[] rgba)
        {
            fixed (byte* p = rgba) glReadPixels(0, 0, width, height, GlRgba, GlUnsignedByte, p);
        }
    }

    public class GLES30 : GLES20
    {
        public const int GlRgba8 = 0x8058;
    }

    public class GLES11Ext : Java.Lang.Object
    {
        public const int GlTextureExternalOes = 0x8D65;
    }

    public class Matrix : Java.Lang.Object
    {
        public static void SetIdentityM(float[] sm, int smOffset)
        {
            for (int i = 0; i < 16; i++) sm[smOffset + i] = i % 5 == 0 ? 1 : 0;
        }
    }
}
