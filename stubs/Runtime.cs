// A stand-in for Android's API: JNI, as a table of handles to managed objects whose methods are called by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute
	{
	}

	public static class ResourceIdManager
	{
		public static void UpdateIdValues()
		{
		}
	}

	public struct JValue
	{
		readonly object _value;

		public JValue(int value) => _value = value;
		public JValue(IntPtr handle) => _value = handle;

		internal object Value => _value is IntPtr handle ? JNIEnv.GetObject(handle) : _value;
	}

	public static class JNIEnv
	{
		static readonly Dictionary<IntPtr, object> _objects = new Dictionary<IntPtr, object>();
		static long _lastHandle = 0x1000;

		internal static IntPtr NewRef(object value)
		{
			lock (_objects)
			{
				if (value == null)
					return IntPtr.Zero;
				var handle = new IntPtr(_lastHandle += 4);
				_objects[handle] = value;
				return handle;
			}
		}

		/// <summary>The object of a handle, unboxed.</summary>
		internal static object GetObject(IntPtr handle)
		{
			lock (_objects)
				return handle == IntPtr.Zero ? null : _objects.TryGetValue(handle, out object value) ? Java.Lang.Object.Unwrap(value) : throw new ArgumentException("JNI ERROR: invalid reference " + handle);
		}

		public static IntPtr NewString(string text) => NewRef(text);

		public static void DeleteLocalRef(IntPtr handle)
		{
			lock (_objects)
				_objects.Remove(handle);
		}

		public static IntPtr GetObjectClass(IntPtr handle) => NewRef(Java.Lang.Class.Of(GetObject(handle).GetType()));

		/// <summary>A method of the class or its bases, public or not, by name.</summary>
		public static IntPtr GetMethodID(IntPtr classHandle, string name, string signature)
		{
			var type = ((Java.Lang.Class)GetObject(classHandle)).Type;
			// The signature is ignored and the first method with the name wins, searching the
			// class before its bases, so overloads cannot be told apart. Real JNI matches name and
			// signature together.
			for (var t = type; t != null; t = t.BaseType)
				foreach (var method in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
					if (method.Name == name)
						return NewRef(method);
			throw new Java.Lang.NoSuchMethodError("no method " + type + "." + name + signature);
		}

		static object Call(IntPtr handle, IntPtr methodId, JValue[] parameters)
		{
			return ((MethodInfo)GetObject(methodId)).Invoke(GetObject(handle), BindingFlags.DoNotWrapExceptions, null, parameters.Select(p => p.Value).ToArray(), null);
		}

		public static IntPtr CallObjectMethod(IntPtr handle, IntPtr methodId, params JValue[] parameters) => NewRef(Call(handle, methodId, parameters));
		public static bool CallBooleanMethod(IntPtr handle, IntPtr methodId, params JValue[] parameters) => (bool)Call(handle, methodId, parameters);
		public static int CallIntMethod(IntPtr handle, IntPtr methodId, params JValue[] parameters) => (int)Call(handle, methodId, parameters);
		public static void CallVoidMethod(IntPtr handle, IntPtr methodId, params JValue[] parameters) => Call(handle, methodId, parameters);

		/// <summary>The elements of a Java array, as Java objects.</summary>
		public static T[] GetArray<T>(IntPtr handle) => ((Array)GetObject(handle)).Cast<object>().Select(e => e is T t ? t : (T)(object)Java.Lang.Object.Wrap(e)).ToArray();
		public static int GetArrayLength(IntPtr handle) => ((Array)GetObject(handle)).Length;
		public static void CopyArray(IntPtr source, byte[] destination) => Array.Copy((Array)GetObject(source), destination, destination.Length);
	}
}
