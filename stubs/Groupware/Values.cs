// Part of the stand-in for the GW602 Groupware client library (the real one cannot be had):
// identifiers, property types, property values and the catalogue entries.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalvavia.Groupware
{
	/// <summary>
	/// Unique identifier of a Groupware object. Its string form is a run of digits or letters in braces,
	/// e.g. "{0042}"; ToString gives back the string it was made from.
	/// </summary>
	public class UID
	{
		private static readonly Regex s_form = new Regex(@"^\{[0-9A-Za-z-]{1,64}\}$");
		private string m_value;

		private UID(string value)
		{
			m_value = value;
		}

		public static explicit operator UID(string value)
		{
			if (value == null)
				return null;
			string s = value.Trim();
			if (!s_form.IsMatch(s))
				throw new GWException("Invalid UID '" + value + "'");
			return new UID(s);
		}

		/// <summary>
		/// the number in the braces, -1 when it is not a decimal number
		/// </summary>
		internal long Number
		{
			get
			{
				long n;
				if (long.TryParse(m_value.Substring(1, m_value.Length - 2), NumberStyles.None, CultureInfo.InvariantCulture, out n))
					return n;
				return -1;
			}
		}

		public override string ToString()
		{
			return m_value;
		}

		public override bool Equals(object obj)
		{
			UID other = obj as UID;
			return (object)other != null && string.Equals(m_value, other.m_value, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode(m_value);
		}

		public static bool operator ==(UID a, UID b)
		{
			if ((object)a == null)
				return (object)b == null;
			return a.Equals(b);
		}

		public static bool operator !=(UID a, UID b)
		{
			return !(a == b);
		}
	}

	/// <summary>
	/// A string compared as the database's 8-bit strings.
	/// </summary>
	public class AnsiStringType
	{
		private string m_value;

		private AnsiStringType(string value)
		{
			m_value = value;
		}

		public static explicit operator AnsiStringType(string value)
		{
			return new AnsiStringType(value);
		}

		public override string ToString()
		{
			return m_value;
		}
	}

	/// <summary>
	/// Common values of the library.
	/// </summary>
	public static class GW602INT
	{
		/// <summary>
		/// the UID of no object; the objects at the top of the database have it as their parent
		/// </summary>
		public static readonly UID NullUID = (UID)"{0000}";

		/// <summary>
		/// configurations kept in the database
		/// </summary>
		public enum ConfigType
		{
			GW602_CFGT_ADMIN = 1,
		}
	}

	/// <summary>
	/// Type of a property value; a multi-value type is its plain type with 0x1000.
	/// </summary>
	public enum PropertyType
	{
		Null = 0,
		Bool = 1,
		Byte = 2,
		ShortInt = 3,
		Int = 4,
		BigInt = 5,
		Currency = 6,
		Float = 7,
		DateTime = 8,
		String8 = 9,
		PString8 = 10,
		Binary = 11,
		UID = 12,

		MV_Bool = Bool | 0x1000,
		MV_Byte = Byte | 0x1000,
		MV_ShortInt = ShortInt | 0x1000,
		MV_Int = Int | 0x1000,
		MV_BigInt = BigInt | 0x1000,
		MV_Currency = Currency | 0x1000,
		MV_Float = Float | 0x1000,
		MV_DateTime = DateTime | 0x1000,
		MV_String8 = String8 | 0x1000,
		MV_PString8 = PString8 | 0x1000,
		MV_Binary = Binary | 0x1000,
		MV_UID = UID | 0x1000,

		GW_TYPE_ASCIIZ = 0x101,
		GW_TYPE_BINARY = 0x102,
		GW_TYPE_BOOLEAN = 0x103,
		GW_TYPE_BYTE = 0x104,
		GW_TYPE_CHAR = 0x105,
		GW_TYPE_DATE = 0x106,
		GW_TYPE_DOUBLE = 0x107,
		GW_TYPE_DWORD = 0x108,
		GW_TYPE_INT = 0x109,
		GW_TYPE_OID = 0x10A,
		GW_TYPE_RTF = 0x10B,
		GW_TYPE_SHORT = 0x10C,
		GW_TYPE_TIME = 0x10D,

		pdpString = String8,
		pdpNumber = Int,

		/// <summary>
		/// flag: the property can be read in a filter although it is no pointer property
		/// </summary>
		F_CANREAD3_INPROP = 0x10000,
	}

	/// <summary>
	/// Bits of a property type.
	/// </summary>
	public enum PropType
	{
		/// <summary>
		/// a virtual property with no stored value
		/// </summary>
		virt = 0x4000,
	}

	/// <summary>
	/// Bits of a property's function.
	/// </summary>
	public enum PropTypeFunc
	{
		array = 0x100,
	}

	/// <summary>
	/// How a property is kept.
	/// </summary>
	public enum PTF
	{
		/// <summary>
		/// a stored property that filters can use
		/// </summary>
		propPointer = 0x1,
	}

	/// <summary>
	/// Whether a property must exist.
	/// </summary>
	public enum PTN
	{
		ptnMayExist = 0,
		ptnMustExist = 1,
	}

	/// <summary>
	/// Tags of the properties every object has.
	/// </summary>
	public enum PropertyNameTags
	{
		ptName = 2,
		ptTag = 3,
		ptClass = 5,
		ptLogin = 20,
	}

	/// <summary>
	/// The data class of all objects.
	/// </summary>
	public static class GWObjectDataClass
	{
		/// <summary>
		/// tags of its properties
		/// </summary>
		public static class eProperty
		{
			public const int UID = 1;
			public const int DataClass = 5;
			public const int PrimeParent = 8;
		}
	}

	/// <summary>
	/// System objects named relative to the database.
	/// </summary>
	public enum RelSystemUID
	{
		ruidSystem,
		ruidPublic,
		ruidIntranet,
		ruidGlobalContacts,
		ruidPublicContacts,
		ruidLocalUserContacts,
		ruidLocalUsers,
		ruidGroupwareSystem,
	}

	/// <summary>
	/// A property of the catalogue.
	/// </summary>
	public class PropertyInfo
	{
		public PropertyInfo(string name, int tag, PropertyType type)
		{
			PropName = name;
			PropTagID = tag;
			PropType = type;
			PropComment = "";
			ClassName = "";
		}

		public string PropName { get; internal set; }
		public int PropTagID { get; internal set; }
		public PropertyType PropType { get; internal set; }
		public string PropComment { get; internal set; }
		/// <summary>
		/// class of the property, "" for a property of all classes
		/// </summary>
		public string ClassName { get; internal set; }
		public PTN PropTypeMustExist { get; internal set; }
		public PTF PropTypeFunc { get; internal set; }
	}

	/// <summary>
	/// A class of the catalogue.
	/// </summary>
	public class ClassInfo
	{
		internal ClassInfo(string name)
		{
			ClassName = name;
		}

		public string ClassName { get; private set; }
	}

	/// <summary>
	/// A tagged, typed value.
	/// </summary>
	public struct Property
	{
		public int Tag { get; set; }
		public PropertyType Type { get; set; }
		public PropertyValue Value { get; set; }
	}

	/// <summary>
	/// One binary value.
	/// </summary>
	public class PropertyValueBinary
	{
		public PropertyValueBinary(byte[] value)
		{
			Value = value;
		}

		public byte[] Value { get; private set; }
	}

	/// <summary>
	/// A property value; empty (Untyped null) when the object lacks it.
	/// The typed accessors convert where the value allows it, else throw GWException.
	/// </summary>
	public class PropertyValue
	{
		private object m_value;

		public PropertyValue()
		{
		}

		internal PropertyValue(object value)
		{
			m_value = value;
		}

		/// <summary>
		/// the value as it is kept, null when empty
		/// </summary>
		public object Untyped { get { return m_value; } }

		public string String { get { return get<string>(); } set { m_value = value; } }
		public UID UID { get { return get<UID>(); } set { m_value = value; } }
		public bool Boolean { get { return get<bool>(); } set { m_value = value; } }
		public byte Byte { get { return get<byte>(); } set { m_value = value; } }
		public short ShortInt { get { return get<short>(); } set { m_value = value; } }
		public int Int { get { return get<int>(); } set { m_value = value; } }
		public long BigInt { get { return get<long>(); } set { m_value = value; } }
		public decimal Currency { get { return get<decimal>(); } set { m_value = value; } }
		public double Float { get { return get<double>(); } set { m_value = value; } }
		public System.DateTime DateTime { get { return get<System.DateTime>(); } set { m_value = value; } }

		public string[] MVString { get { return get<string[]>(); } set { m_value = value; } }
		public UID[] MVUID { get { return get<UID[]>(); } set { m_value = value; } }
		public bool[] MVBoolean { get { return get<bool[]>(); } set { m_value = value; } }
		public byte[] MVByte { get { return get<byte[]>(); } set { m_value = value; } }
		public short[] MVShortInt { get { return get<short[]>(); } set { m_value = value; } }
		public int[] MVInt { get { return get<int[]>(); } set { m_value = value; } }
		public long[] MVBigInt { get { return get<long[]>(); } set { m_value = value; } }
		public decimal[] MVCurrency { get { return get<decimal[]>(); } set { m_value = value; } }
		public double[] MVFloat { get { return get<double[]>(); } set { m_value = value; } }
		public System.DateTime[] MVDateTime { get { return get<System.DateTime[]>(); } set { m_value = value; } }
		public PropertyValueBinary[] MVBinary { get { return get<PropertyValueBinary[]>(); } set { m_value = value; } }

		private T get<T>()
		{
			object val = GWValues.Convert(m_value, typeof(T));
			return val == null ? default(T) : (T)val;
		}

		/// <summary>
		/// the value as text: a string itself, a UID its string, a bool True/False, numbers invariant
		/// </summary>
		public override string ToString()
		{
			return m_value == null ? "" : GWValues.ToText(m_value);
		}
	}

	/// <summary>
	/// An error reported by the Groupware library.
	/// </summary>
	public class GWException : Exception
	{
		public GWException(string message) :
			base(message)
		{
		}
	}

	/// <summary>
	/// An error about one object.
	/// </summary>
	public class GWObjectException : GWException
	{
		public GWObjectException(string message) :
			base(message)
		{
		}
	}

	/// <summary>
	/// Conversions of the kept values: .NET types of the property types, text and XML forms.
	/// </summary>
	internal static class GWValues
	{
		/// <summary>
		/// .NET type of the values of a property type (an array type for multi values), null when none
		/// </summary>
		internal static Type ClrType(PropertyType type)
		{
			bool bMulti = ((int)type & 0x1000) != 0;
			Type scalar;
			switch ((PropertyType)((int)type & ~0x1000))
			{
				case PropertyType.Bool: scalar = typeof(bool); break;
				case PropertyType.Byte: scalar = typeof(byte); break;
				case PropertyType.ShortInt: scalar = typeof(short); break;
				case PropertyType.Int: scalar = typeof(int); break;
				case PropertyType.BigInt: scalar = typeof(long); break;
				case PropertyType.Currency: scalar = typeof(decimal); break;
				case PropertyType.Float: scalar = typeof(double); break;
				case PropertyType.DateTime: scalar = typeof(DateTime); break;
				case PropertyType.String8:
				case PropertyType.PString8: scalar = typeof(string); break;
				case PropertyType.Binary: scalar = typeof(PropertyValueBinary); break;
				case PropertyType.UID: scalar = typeof(UID); break;
				default: return null;
			}
			return bMulti ? scalar.MakeArrayType() : scalar;
		}

		/// <summary>
		/// property type of a kept value
		/// </summary>
		internal static PropertyType TypeOf(object value)
		{
			if (value == null)
				return PropertyType.Null;
			Type t = value.GetType();
			int multi = 0;
			if (t.IsArray)
			{
				multi = 0x1000;
				t = t.GetElementType();
			}
			PropertyType plain;
			if (t == typeof(bool)) plain = PropertyType.Bool;
			else if (t == typeof(byte)) plain = PropertyType.Byte;
			else if (t == typeof(short)) plain = PropertyType.ShortInt;
			else if (t == typeof(int)) plain = PropertyType.Int;
			else if (t == typeof(long)) plain = PropertyType.BigInt;
			else if (t == typeof(decimal)) plain = PropertyType.Currency;
			else if (t == typeof(double)) plain = PropertyType.Float;
			else if (t == typeof(DateTime)) plain = PropertyType.DateTime;
			else if (t == typeof(PropertyValueBinary)) plain = PropertyType.Binary;
			else if (t == typeof(UID)) plain = PropertyType.UID;
			else plain = PropertyType.String8;
			return (PropertyType)((int)plain | multi);
		}

		/// <summary>
		/// name of a stored type as the database file writes it
		/// </summary>
		internal static string TypeName(PropertyType type)
		{
			if (((int)type & 0x1000) != 0)
				return "MV_" + TypeName((PropertyType)((int)type & ~0x1000));
			switch (type)
			{
				case PropertyType.String8: return "String8";
				case PropertyType.Int: return "Int";
				default: return type.ToString();
			}
		}

		/// <summary>
		/// the value converted to the .NET type; null stays null
		/// </summary>
		internal static object Convert(object value, Type target)
		{
			if (value == null)
				return null;
			Type source = value.GetType();
			if (target.IsAssignableFrom(source))
				return value;
			try
			{
				if (target.IsArray)
				{
					Type element = target.GetElementType();
					Array src = value as Array;
					if (src == null)
						src = new object[] { value };
					Array res = Array.CreateInstance(element, src.Length);
					for (int i = 0; i < src.Length; i++)
						res.SetValue(Convert(src.GetValue(i), element), i);
					return res;
				}
				if (value is Array)
				{
					Array src = (Array)value;
					if (src.Length == 1)
						return Convert(src.GetValue(0), target);
					throw new GWException("A multi value can't be read as " + target.Name);
				}
				if (target == typeof(string))
					return ToText(value);
				if (target == typeof(UID))
					return (UID)ToText(value);
				if (target == typeof(PropertyValueBinary))
				{
					if (value is string)
						return new PropertyValueBinary(System.Convert.FromBase64String((string)value));
					throw new GWException("A " + source.Name + " value can't be read as binary");
				}
				if (value is string)
					return FromText((string)value, target);
				if (value is UID || value is PropertyValueBinary)
					throw new GWException("A " + source.Name + " value can't be read as " + target.Name);
				return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
			}
			catch (GWException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new GWException("The value '" + ToText(value) + "' can't be read as " + target.Name + ": " + ex.Message);
			}
		}

		/// <summary>
		/// value of one item from its text
		/// </summary>
		internal static object FromText(string text, Type scalar)
		{
			if (scalar == typeof(string))
				return text;
			if (scalar == typeof(UID))
				return (UID)text;
			if (scalar == typeof(PropertyValueBinary))
				return new PropertyValueBinary(System.Convert.FromBase64String(text.Trim()));
			if (scalar == typeof(bool))
				return bool.Parse(text.Trim());
			if (scalar == typeof(DateTime))
				return DateTime.Parse(text.Trim(), CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
			return System.Convert.ChangeType(text.Trim(), scalar, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// text of a value (items of a multi value joined by "; ")
		/// </summary>
		internal static string ToText(object value)
		{
			if (value == null)
				return "";
			if (value is string)
				return (string)value;
			if (value is Array)
			{
				StringBuilder sb = new StringBuilder();
				foreach (object item in (Array)value)
				{
					if (sb.Length > 0)
						sb.Append("; ");
					sb.Append(ToText(item));
				}
				return sb.ToString();
			}
			if (value is PropertyValueBinary)
				return System.Convert.ToBase64String(((PropertyValueBinary)value).Value ?? new byte[0]);
			if (value is DateTime)
			{
				DateTime dt = (DateTime)value;
				if (dt.Kind == DateTimeKind.Local)
					dt = dt.ToUniversalTime();
				return dt.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);
			}
			if (value is double)
				return ((double)value).ToString("R", CultureInfo.InvariantCulture);
			IFormattable f = value as IFormattable;
			if (f != null)
				return f.ToString(null, CultureInfo.InvariantCulture);
			return value.ToString();
		}

		/// <summary>
		/// text of one item in the database file
		/// </summary>
		internal static string ToXml(object item)
		{
			if (item is bool)
				return (bool)item ? "true" : "false";
			return ToText(item);
		}

		/// <summary>
		/// true for no value, an empty string or no items
		/// </summary>
		internal static bool IsEmpty(object value)
		{
			if (value == null)
				return true;
			if (value is string)
				return ((string)value).Length == 0;
			if (value is Array)
				return ((Array)value).Length == 0;
			return false;
		}

		/// <summary>
		/// a copy that the caller can change (arrays are copied)
		/// </summary>
		internal static object Copy(object value)
		{
			Array arr = value as Array;
			return arr != null ? arr.Clone() : value;
		}
	}
}
