// Stand-in for the Java types of Mono.Android that the app and the other stand-ins use: the base
// of every Java object, boxed integers and classes (camera characteristics), byte buffers (camera
// images) and the device's locale.
using System;
using System.Globalization;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public sealed class Integer : Object
    {
        readonly int value;

        public Integer(int value) => this.value = value;

        public int IntValue() => value;
    }

    public sealed class Class : Object
    {
        internal Type Type { get; private set; }

        public static Class FromType(Type type) => new Class { Type = type };
    }
}

namespace Java.Nio
{
    public class ByteBuffer : Java.Lang.Object
    {
        readonly byte[] bytes;
        int position;

        internal ByteBuffer(byte[] bytes) => this.bytes = bytes;

        public int Capacity() => bytes.Length;

        /// <summary>Copies the next dst.Length bytes into dst.</summary>
        public ByteBuffer Get(byte[] dst)
        {
            if (dst.Length > bytes.Length - position)
                throw new InvalidOperationException("BufferUnderflowException");
            Array.Copy(bytes, position, dst, 0, dst.Length);
            position += dst.Length;
            return this;
        }
    }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        readonly string name;

        Locale(string name) => this.name = name;

        /// <summary>The phone's language setting: this machine's, or US English where it has none.
        /// The app's process starts with it as its .NET culture too.</summary>
        internal static readonly CultureInfo Culture = CultureInfo.CurrentUICulture.Name == "" ? new CultureInfo("en-US") : CultureInfo.CurrentUICulture;

        public static Locale Default => new Locale(Culture.Name.Replace('-', '_'));

        public override string ToString() => name;
    }
}
