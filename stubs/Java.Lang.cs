// A stand-in for Android's API: the Java base types that the bindings derive from.
using System;
using Android.Runtime;

namespace Java.Lang
{
	/// <summary>A Java object: its handle is a key of JNIEnv's handle table.</summary>
	public class Object : IDisposable
	{
		IntPtr _handle;

		public IntPtr Handle
		{
			get
			{
				if (_handle == IntPtr.Zero)
					_handle = JNIEnv.NewRef(this);
				return _handle;
			}
		}

		public Class Class { get { return Class.Of(GetType()); } }

		public static explicit operator string(Object value)
		{
			return value == null ? null : value.ToString();
		}

		/// <summary>A value as a Java object: Java objects as they are, others boxed.</summary>
		internal static Object Wrap(object value) => value == null ? null : value as Object ?? new Boxed { Value = value };
		internal static object Unwrap(object value) => value is Boxed boxed ? boxed.Value : value;

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>Releases the handle, as a binding's Dispose releases its reference.</summary>
		protected virtual void Dispose(bool disposing)
		{
			JNIEnv.DeleteLocalRef(_handle);
			_handle = IntPtr.Zero;
		}

		sealed class Boxed : Object
		{
			internal object Value;

			public override string ToString() => Value.ToString();
		}
	}

	public sealed class Class : Object
	{
		internal Type Type;

		internal static Class Of(Type type)
		{
			return new Class { Type = type };
		}
	}

	public class Throwable : System.Exception
	{
		public Throwable(string message = null) : base(message) { }
	}

	public class NoSuchMethodError : Throwable
	{
		public NoSuchMethodError(string message) : base(message) { }
	}
}

namespace Java.IO
{
	public class IOException : Java.Lang.Throwable
	{
		public IOException(string message = null) : base(message) { }
	}

	public class FileNotFoundException : IOException
	{
		public FileNotFoundException(string message = null) : base(message) { }
	}
}
