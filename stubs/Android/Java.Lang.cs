// Stand-in for Mono.Android's Java.Lang/Java.Interop/Android.Runtime base types: plain .NET objects, no JVM.
using System;

namespace Java.Interop { public interface IJavaPeerable : IDisposable { } }

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable { }
    public static class ResourceIdManager { public static void UpdateIdValues() { } }
    [AttributeUsage(AttributeTargets.All)] public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Java.Lang
{
    public interface IRunnable : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable { void Run(); }

    public partial class Object : Android.Runtime.IJavaObject, Java.Interop.IJavaPeerable
    {
        // The .NET value a boxed Java.Lang.Integer (or other boxed value) carries.
        internal object Value;
        public Object() { }
        internal Object(object value) { Value = value; }
        public bool IsDisposed { get; private set; }
        public void Dispose() { Dispose(true); IsDisposed = true; }
        protected virtual void Dispose(bool disposing) { }
        public override string ToString() => Value?.ToString() ?? base.ToString();
        public override bool Equals(object obj) => Value != null && obj is Object o ? Value.Equals(o.Value) : base.Equals(obj);
        public override int GetHashCode() => Value?.GetHashCode() ?? base.GetHashCode();
        public static implicit operator Object(int value) => new Object(value);
        public static explicit operator int(Object value) => Convert.ToInt32(value.Value);
    }

    public partial class Throwable : System.Exception, Java.Interop.IJavaPeerable
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public void Dispose() { }
    }
    public partial class Exception : Throwable { public Exception() { } public Exception(string message) : base(message) { } }
    public partial class RuntimeException : Exception { public RuntimeException() { } public RuntimeException(string message) : base(message) { } }
    public partial class IllegalStateException : RuntimeException { public IllegalStateException() { } public IllegalStateException(string message) : base(message) { } }
    public partial class IllegalArgumentException : RuntimeException { public IllegalArgumentException(string message) : base(message) { } }
    public partial class SecurityException : RuntimeException { public SecurityException(string message) : base(message) { } }

    public abstract partial class Enum : Object
    {
        readonly string name;
        protected Enum(string name) { this.name = name; }
        public override string ToString() => name;
    }

    public sealed partial class Class : Object
    {
        public System.Type Type { get; }
        Class(System.Type type) { Type = type; }
        public static Class FromType(System.Type type) => new Class(type);
    }

    /// <summary>A Java thread: Start runs Run on a new .NET thread.</summary>
    public partial class Thread : Object, IRunnable
    {
        readonly string name;
        public Thread() { }
        public Thread(string name) { this.name = name; }
        public virtual void Run() { }
        /// <summary>
        /// Each call starts another background .NET thread, so a second Start runs Run again, where
        /// Java's Thread.start throws IllegalThreadStateException; being a background thread, it
        /// also never keeps the process alive.
        /// </summary>
        public virtual void Start() => new System.Threading.Thread(Run) { IsBackground = true, Name = name }.Start();
    }
}
