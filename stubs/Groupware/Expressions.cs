// Part of the stand-in for the GW602 Groupware client library (the real one cannot be had):
// the filter expressions of Select and DeleteObjects, evaluated on the stored objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalvavia.Groupware
{
	/// <summary>
	/// A condition on the properties of an object. A property the object lacks matches no comparison.
	/// </summary>
	public abstract class BooleanExpression
	{
		internal BooleanExpression()
		{
		}

		/// <summary>
		/// true when the object (its values by tag) meets the condition
		/// </summary>
		internal abstract bool Match(IDictionary<int, object> values, GWStore store);

		/// <summary>
		/// readable form of a tag and a value
		/// </summary>
		internal static string Show(int tag, string op, object value)
		{
			string text;
			if (value == null)
				text = "NULL";
			else if (value is string || value is DateTime)
				text = "'" + GWValues.ToText(value) + "'";
			else
				text = GWValues.ToText(value);
			return "[" + tag.ToString(CultureInfo.InvariantCulture) + "] " + op + " " + text;
		}

		/// <summary>
		/// the stored value as its items (one item for a single value, none when missing)
		/// </summary>
		internal static IEnumerable<object> Items(IDictionary<int, object> values, int tag)
		{
			object value;
			if (!values.TryGetValue(tag, out value) || value == null)
				yield break;
			Array arr = value as Array;
			if (arr == null)
			{
				yield return value;
				yield break;
			}
			foreach (object item in arr)
				yield return item;
		}

		/// <summary>
		/// the given value as an item of the tag's catalogue type where it converts
		/// </summary>
		internal static object AsItem(object given, int tag, GWStore store)
		{
			Type type = store.ItemType(tag);
			if (type == null || given == null)
				return given;
			try
			{
				return GWValues.Convert(given, type);
			}
			catch (GWException)
			{
				return given;
			}
		}

		/// <summary>
		/// order of two items by their type (strings case-insensitive), null when they don't compare
		/// </summary>
		internal static int? Compare(object stored, object given)
		{
			if (stored == null || given == null)
				return null;
			if (stored is string || given is string || stored is UID || given is UID)
				return string.Compare(GWValues.ToText(stored), GWValues.ToText(given), StringComparison.OrdinalIgnoreCase);
			if (stored is DateTime && given is DateTime)
				return DateTime.Compare(((DateTime)stored).ToUniversalTime(), ((DateTime)given).ToUniversalTime());
			if (isNumber(stored) && isNumber(given))
			{
				if (stored is double || given is double)
					return Convert.ToDouble(stored, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(given, CultureInfo.InvariantCulture));
				return Convert.ToDecimal(stored, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(given, CultureInfo.InvariantCulture));
			}
			return string.CompareOrdinal(GWValues.ToText(stored), GWValues.ToText(given));
		}

		private static bool isNumber(object o)
		{
			return o is bool || o is byte || o is short || o is int || o is long || o is decimal || o is double;
		}
	}

	/// <summary>
	/// All the expressions hold (no expressions: true).
	/// </summary>
	public class And : BooleanExpression
	{
		private BooleanExpression[] m_exprs;

		public And(params BooleanExpression[] exprs)
		{
			m_exprs = exprs ?? new BooleanExpression[0];
		}

		internal override bool Match(IDictionary<int, object> values, GWStore store)
		{
			foreach (BooleanExpression expr in m_exprs)
			{
				if (expr != null && !expr.Match(values, store))
					return false;
			}
			return true;
		}

		public override string ToString()
		{
			return Join(m_exprs, " AND ", "TRUE");
		}

		internal static string Join(BooleanExpression[] exprs, string op, string empty)
		{
			if (exprs.Length == 0)
				return empty;
			StringBuilder sb = new StringBuilder("(");
			for (int i = 0; i < exprs.Length; i++)
			{
				if (i > 0)
					sb.Append(op);
				sb.Append(exprs[i] == null ? "TRUE" : exprs[i].ToString());
			}
			return sb.Append(")").ToString();
		}
	}

	/// <summary>
	/// One of the expressions holds (no expressions: false).
	/// </summary>
	public class Or : BooleanExpression
	{
		private BooleanExpression[] m_exprs;

		public Or(params BooleanExpression[] exprs)
		{
			m_exprs = exprs ?? new BooleanExpression[0];
		}

		internal override bool Match(IDictionary<int, object> values, GWStore store)
		{
			foreach (BooleanExpression expr in m_exprs)
			{
				if (expr == null || expr.Match(values, store))
					return true;
			}
			return false;
		}

		public override string ToString()
		{
			return And.Join(m_exprs, " OR ", "FALSE");
		}
	}

	/// <summary>
	/// The expression does not hold.
	/// </summary>
	public class Not : BooleanExpression
	{
		private BooleanExpression m_expr;

		public Not(BooleanExpression expr)
		{
			m_expr = expr;
		}

		internal override bool Match(IDictionary<int, object> values, GWStore store)
		{
			return m_expr != null && !m_expr.Match(values, store);
		}

		public override string ToString()
		{
			return "NOT " + (m_expr == null ? "TRUE" : m_expr.ToString());
		}
	}

	/// <summary>
	/// The object has a non-empty value of the tag.
	/// </summary>
	public class Exists : BooleanExpression
	{
		private int m_tag;

		public Exists(int tag)
		{
			m_tag = tag;
		}

		internal override bool Match(IDictionary<int, object> values, GWStore store)
		{
			object value;
			return values.TryGetValue(m_tag, out value) && !GWValues.IsEmpty(value);
		}

		public override string ToString()
		{
			return "[" + m_tag.ToString(CultureInfo.InvariantCulture) + "] EXISTS";
		}
	}

	/// <summary>
	/// A value of the tag compares to the value as the operator says.
	/// </summary>
	public abstract class Comparison : BooleanExpression
	{
		private int m_tag;
		private object m_value;
		private string m_op;

		internal Comparison(int tag, object value, string op)
		{
			m_tag = tag;
			m_value = value;
			m_op = op;
		}

		/// <summary>
		/// true when the order of the stored item to the value meets the operator
		/// </summary>
		internal abstract bool Accepts(int cmp);

		internal override bool Match(IDictionary<int, object> values, GWStore store)
		{
			object item = AsItem(m_value, m_tag, store);
			foreach (object stored in Items(values, m_tag))
			{
				int? cmp = Compare(stored, item);
				if (cmp.HasValue && Accepts(cmp.Value))
					return true;
			}
			return false;
		}

		public override string ToString()
		{
			return Show(m_tag, m_op, m_value);
		}
	}

	/// <summary>
	/// A value of the tag equals the value.
	/// </summary>
	public class Eq : Comparison
	{
		public Eq(int tag, UID value) : base(tag, value, "=") { }

		public Eq(int tag, string value) : base(tag, value, "=") { }

		public Eq(int tag, AnsiStringType value) : base(tag, value == null ? null : value.ToString(), "=") { }

		public Eq(int tag, PropertyType type, PropertyValue value) : base(tag, value == null ? null : value.Untyped, "=") { }

		internal Eq(int tag, object value) : base(tag, value, "=") { }

		internal override bool Accepts(int cmp)
		{
			return cmp == 0;
		}
	}

	/// <summary>
	/// No value of the tag equals the value.
	/// </summary>
	public class Ne : BooleanExpression
	{
		private int m_tag;
		private UID m_value;

		public Ne(int tag, UID value)
		{
			m_tag = tag;
			m_value = value;
		}

		internal override bool Match(IDictionary<int, object> values, GWStore store)
		{
			return !new Eq(m_tag, m_value).Match(values, store);
		}

		public override string ToString()
		{
			return Show(m_tag, "<>", m_value);
		}
	}

	/// <summary>
	/// The value's text matches the pattern: % any run of characters, _ one character, case-insensitive.
	/// </summary>
	public class Like : BooleanExpression
	{
		private int m_tag;
		private string m_pattern;
		private Regex m_regex;

		public Like(int tag, string pattern)
		{
			m_tag = tag;
			m_pattern = pattern ?? "";
			StringBuilder sb = new StringBuilder("^");
			foreach (char c in m_pattern)
			{
				if (c == '%')
					sb.Append(".*");
				else if (c == '_')
					sb.Append('.');
				else
					sb.Append(Regex.Escape(c.ToString()));
			}
			sb.Append('$');
			m_regex = new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
		}

		internal override bool Match(IDictionary<int, object> values, GWStore store)
		{
			foreach (object stored in Items(values, m_tag))
			{
				if (m_regex.IsMatch(GWValues.ToText(stored)))
					return true;
			}
			return false;
		}

		public override string ToString()
		{
			return Show(m_tag, "LIKE", m_pattern);
		}
	}

	/// <summary>
	/// A value of the tag is less than or equal to the value.
	/// </summary>
	public class Le : Comparison
	{
		public Le(int tag, PropertyType type, PropertyValue value) : base(tag, value == null ? null : value.Untyped, "<=") { }

		internal override bool Accepts(int cmp)
		{
			return cmp <= 0;
		}
	}

	/// <summary>
	/// A value of the tag is greater than or equal to the value.
	/// </summary>
	public class Ge : Comparison
	{
		public Ge(int tag, PropertyType type, PropertyValue value) : base(tag, value == null ? null : value.Untyped, ">=") { }

		internal override bool Accepts(int cmp)
		{
			return cmp >= 0;
		}
	}

	/// <summary>
	/// One of the multi values of the tag equals the value (or one of the given values).
	/// </summary>
	public class MVContainsEq : BooleanExpression
	{
		private int m_tag;
		private object m_value;

		public MVContainsEq(int tag, PropertyType type, PropertyValue value)
		{
			m_tag = tag;
			m_value = value == null ? null : value.Untyped;
		}

		internal override bool Match(IDictionary<int, object> values, GWStore store)
		{
			Array given = m_value as Array;
			if (given == null)
				return new Eq(m_tag, m_value).Match(values, store);
			foreach (object item in given)
			{
				if (new Eq(m_tag, item).Match(values, store))
					return true;
			}
			return false;
		}

		public override string ToString()
		{
			return Show(m_tag, "CONTAINS", m_value);
		}
	}
}
