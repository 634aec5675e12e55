using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Pushphone
{
	/// <summary>
	/// The binary format of WebSocket messages: a type byte, then the value (little-endian).
	/// </summary>
	public static class Serialization
	{
		internal static readonly DateTime _unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public enum SequenceType : byte
		{
			Undefined, Null, False, True, Number, String, Date, Array, Object
		}

		public static void Serialize(Stream stream, object value)
		{
			using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
				Write(writer, value);
		}

		public static object Deserialize(Stream stream)
		{
			using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
				return Read(reader);
		}

		static void Write(BinaryWriter writer, object value)
		{
			if (value == null || value is SequenceType)
			{
				writer.Write((byte)(value == null ? SequenceType.Null : (SequenceType)value));
				return;
			}
			switch (Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.Boolean:
					writer.Write((byte)((bool)value ? SequenceType.True : SequenceType.False));
					return;
				case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16: case TypeCode.Int32:
				case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64: case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
					writer.Write((byte)SequenceType.Number);
					writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
					return;
				case TypeCode.String:
					writer.Write((byte)SequenceType.String);
					WriteString(writer, (string)value);
					return;
				case TypeCode.DateTime:
					var date = (DateTime)value;
					if (date.Kind == DateTimeKind.Local)
						date = date.ToUniversalTime();
					writer.Write((byte)SequenceType.Date);
					writer.Write((date - _unixEpoch).TotalMilliseconds);
					return;
			}
			if (value is IEnumerable && !(value is IDictionary))
			{
				var items = ((IEnumerable)value).Cast<object>().ToList();
				writer.Write((byte)SequenceType.Array);
				writer.Write(items.Count);
				foreach (var item in items)
					Write(writer, item);
				return;
			}
			var members = new List<KeyValuePair<string, object>>();
			if (value is IDictionary dictionary)
			{
				foreach (DictionaryEntry entry in dictionary)
					members.Add(new KeyValuePair<string, object>(Convert.ToString(entry.Key, CultureInfo.InvariantCulture), entry.Value));
			}
			else
			{
				var type = value.GetType();
				foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
					members.Add(new KeyValuePair<string, object>(field.Name.PascalCaseToCamelCase(), field.GetValue(value)));
				foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
					if (property.GetMethod != null && property.GetMethod.IsPublic && property.GetIndexParameters().Length == 0)
						members.Add(new KeyValuePair<string, object>(property.Name.PascalCaseToCamelCase(), property.GetValue(value)));
			}
			writer.Write((byte)SequenceType.Object);
			writer.Write(members.Count);
			foreach (var member in members)
			{
				writer.Write((byte)SequenceType.String);
				WriteString(writer, member.Key);
				Write(writer, member.Value);
			}
		}

		static void WriteString(BinaryWriter writer, string value)
		{
			var bytes = Encoding.UTF8.GetBytes(value);
			writer.Write(bytes.Length);
			writer.Write(bytes);
		}

		static object Read(BinaryReader reader)
		{
			var type = (SequenceType)reader.ReadByte();
			switch (type)
			{
				case SequenceType.Undefined:
				case SequenceType.Null:
					return null;
				case SequenceType.False:
					return false;
				case SequenceType.True:
					return true;
				case SequenceType.Number:
					return reader.ReadDouble();
				case SequenceType.String:
					return Encoding.UTF8.GetString(ReadBytes(reader, ReadCount(reader)));
				case SequenceType.Date:
					return _unixEpoch.AddMilliseconds(reader.ReadDouble());
				case SequenceType.Array:
				case SequenceType.Object:
					int count = ReadCount(reader);
					if (type == SequenceType.Array)
					{
						var list = new List<object>();
						for (int i = 0; i < count; i++)
							list.Add(Read(reader));
						return list;
					}
					var dictionary = new Dictionary<object, object>();
					for (int i = 0; i < count; i++)
					{
						var key = Read(reader);
						dictionary[key] = Read(reader);
					}
					return dictionary;
				default:
					throw new InvalidDataException("Unknown type " + (byte)type);
			}
		}

		static int ReadCount(BinaryReader reader)
		{
			int count = reader.ReadInt32();
			if (count < 0)
				throw new InvalidDataException("Negative count");
			return count;
		}

		static byte[] ReadBytes(BinaryReader reader, int count)
		{
			var bytes = reader.ReadBytes(count);
			if (bytes.Length < count)
				throw new EndOfStreamException();
			return bytes;
		}
	}
}
