using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Search filter parsed from its RFC 4515 string form, evaluated against entries.
	/// </summary>
	public class ldapFilter
	{
		/// <summary>
		/// Filter choice (RFC 4511 tags); both name sets stand for the same values.
		/// </summary>
		public enum filterType
		{
			filterInvalid			= 0,
			andFilter				= 0xA0,
			orFilter				= 0xA1,
			notFilter				= 0xA2,
			equalityMatch			= 0xA3,
			substrings				= 0xA4,
			greaterOrEqual			= 0xA5,
			lessOrEqual				= 0xA6,
			present					= 0x87,
			approxMatch				= 0xA8,
			extensibleMatch			= 0xA9,
			filterAND				= andFilter,
			filterOR				= orFilter,
			filterNOT				= notFilter,
			filterEquality			= equalityMatch,
			filterSubstrings		= substrings,
			filterGreaterOrEqual	= greaterOrEqual,
			filterLessOrEqual		= lessOrEqual,
			filterPresent			= present,
			filterApproxMatch		= approxMatch,
			filterExtMatch			= extensibleMatch,
		}

		private filterType m_type = filterType.filterInvalid;
		private ArrayList m_subFilters = new ArrayList();
		private ldapAttributeDescription m_desc;
		private ldapAttributeValueAssertion m_assertion;
		private ldapSubstringsAssertion m_substrings;
		private string m_text;
		private bool m_bDnAttributes;
		private bool m_bExactRule;

		// "1.1" (no attributes, RFC 4511) is the attribute of an extensible match that names none
		private static readonly ldapAttributeDescription s_noAttribute = new ldapAttributeDescription("1.1");
		private static readonly string[] s_exactRules = { "caseExactMatch", "2.5.13.5", "caseExactIA5Match",
			"1.3.6.1.4.1.1466.109.114.1", "octetStringMatch", "2.5.13.17" };

		/// <summary>
		/// Parses a filter; surrounding spaces are ignored and a bare item ("cn=x") gets its parentheses.
		/// </summary>
		/// <exception cref="LdapException">LDAP_PROTOCOL_ERROR when malformed.</exception>
		public ldapFilter(string filter)
		{
			if (filter == null)
				throw error(filter);
			string text = filter.Trim();
			if (text.Length > 0 && text[0] != '(')
				text = "(" + text + ")";
			int nPos = 0;
			parse(text, ref nPos);
			if (nPos != text.Length)
				throw error(text);
		}

		private ldapFilter()
		{
		}

		/// <summary>
		/// Filter choice.
		/// </summary>
		public filterType Type
		{
			get { return m_type; }
		}

		/// <summary>
		/// Sub-filters (ldapFilter) of and/or; the one filter of not.
		/// </summary>
		public ArrayList SubFilters
		{
			get { return m_subFilters; }
		}

		/// <summary>
		/// Attribute of an item filter (null for and/or/not, "1.1" for an extensible match without one).
		/// </summary>
		public ldapAttributeDescription AttributeDescription
		{
			get { return m_desc; }
		}

		/// <summary>
		/// Assertion of equality, approx, greaterOrEqual, lessOrEqual and extensible filters.
		/// </summary>
		public ldapAttributeValueAssertion AttributeAssertion
		{
			get { return m_assertion; }
		}

		/// <summary>
		/// Assertion of a substrings filter.
		/// </summary>
		public ldapSubstringsAssertion SubstringsAssertion
		{
			get { return m_substrings; }
		}

		/// <summary>
		/// The filter text.
		/// </summary>
		public override string ToString()
		{
			return m_text;
		}

		#region parse

		private static LdapException error(string filter)
		{
			return new LdapException("[$ex_invalid_filter|" + filter + "]", ldapResult.eResType.LDAP_PROTOCOL_ERROR);
		}

		private static void skipSpaces(string s, ref int nPos)
		{
			while (nPos < s.Length && s[nPos] == ' ')
				nPos++;
		}

		// filter = "(" filtercomp ")"
		private void parse(string s, ref int nPos)
		{
			int nStart = nPos;
			if (nPos >= s.Length || s[nPos] != '(')
				throw error(s);
			nPos++;
			if (nPos >= s.Length)
				throw error(s);
			switch (s[nPos])
			{
				case '&':
				case '|':
					m_type = s[nPos] == '&' ? filterType.andFilter : filterType.orFilter;
					nPos++;
					skipSpaces(s, ref nPos);
					while (nPos < s.Length && s[nPos] == '(')
					{
						ldapFilter sub = new ldapFilter();
						sub.parse(s, ref nPos);
						m_subFilters.Add(sub);
						skipSpaces(s, ref nPos);
					}
					break;
				case '!':
				{
					m_type = filterType.notFilter;
					nPos++;
					skipSpaces(s, ref nPos);
					ldapFilter sub = new ldapFilter();
					sub.parse(s, ref nPos);
					m_subFilters.Add(sub);
					skipSpaces(s, ref nPos);
					break;
				}
				default:
				{
					int nEnd = s.IndexOf(')', nPos);
					if (nEnd < 0)
						throw error(s);
					parseItem(s.Substring(nPos, nEnd - nPos), s);
					nPos = nEnd;
					break;
				}
			}
			if (nPos >= s.Length || s[nPos] != ')')
				throw error(s);
			nPos++;
			m_text = s.Substring(nStart, nPos - nStart);
		}

		// item = simple / present / substring / extensible
		private void parseItem(string item, string s)
		{
			int i = 0;
			while (i < item.Length && (ldapAttributeDescription.isKeyChar(item[i]) || item[i] == ';' || item[i] == '.'))
				i++;
			string attr = item.Substring(0, i);
			if (i >= item.Length)
				throw error(s);
			if (item[i] == ':')
			{
				parseExtensible(attr, item.Substring(i), s);
				return;
			}
			m_desc = parseDesc(attr, s);
			string value;
			if (item[i] == '=')
			{
				value = item.Substring(i + 1);
				if (value == "*")
				{
					m_type = filterType.present;
					return;
				}
				if (value.IndexOf('*') >= 0)
				{
					m_type = filterType.substrings;
					string[] parts = value.Split('*');
					ArrayList any = new ArrayList();
					for (int j = 1; j < parts.Length - 1; j++)
					{
						if (parts[j].Length > 0)
							any.Add(decodeValue(parts[j], s));
					}
					m_substrings = new ldapSubstringsAssertion(
						parts[0].Length > 0 ? decodeValue(parts[0], s) : null,
						any,
						parts[parts.Length - 1].Length > 0 ? decodeValue(parts[parts.Length - 1], s) : null);
					return;
				}
				m_type = filterType.equalityMatch;
			}
			else if (i + 1 < item.Length && item[i + 1] == '=' && (item[i] == '~' || item[i] == '>' || item[i] == '<'))
			{
				value = item.Substring(i + 2);
				if (item[i] == '~')
					m_type = filterType.approxMatch;
				else if (item[i] == '>')
					m_type = filterType.greaterOrEqual;
				else
					m_type = filterType.lessOrEqual;
			}
			else
				throw error(s);
			m_assertion = new ldapAttributeValueAssertion(decodeValue(value, s));
		}

		// extensible = ( attr [":dn"] [":" matchingrule] ":=" value ) / ( [":dn"] ":" matchingrule ":=" value )
		private void parseExtensible(string attr, string rest, string s)
		{
			m_desc = attr.Length > 0 ? parseDesc(attr, s) : s_noAttribute;
			m_bDnAttributes = rest.Length >= 4 && String.Compare(rest, 0, ":dn:", 0, 4, StringComparison.OrdinalIgnoreCase) == 0;
			if (m_bDnAttributes)
				rest = rest.Substring(3);
			bool bRule = false;
			if (!rest.StartsWith(":="))
			{
				int nEnd = rest.IndexOf(':', 1);
				if (nEnd < 0)
					throw error(s);
				string rule = rest.Substring(1, nEnd - 1);
				if (rule.Length == 0 || ldapAttributeDescription.scanOid(rule, 0) != rule.Length)
					throw error(s);
				bRule = true;
				m_bExactRule = Array.FindIndex(s_exactRules, r => String.Compare(r, rule, StringComparison.OrdinalIgnoreCase) == 0) >= 0;
				rest = rest.Substring(nEnd);
				if (!rest.StartsWith(":="))
					throw error(s);
			}
			if (attr.Length == 0 && !bRule)
				throw error(s);
			m_type = filterType.extensibleMatch;
			m_assertion = new ldapAttributeValueAssertion(decodeValue(rest.Substring(2), s));
		}

		private static ldapAttributeDescription parseDesc(string attr, string s)
		{
			try
			{
				return new ldapAttributeDescription(attr);
			}
			catch (LdapException)
			{
				throw error(s);
			}
		}

		// assertionvalue: no NUL ( ) * unescaped, \XX escapes, UTF-8
		private static string decodeValue(string value, string s)
		{
			List<byte> buf = new List<byte>(value.Length);
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if (c == '\\')
				{
					if (i + 2 >= value.Length || !ldapDN.isHex(value[i + 1]) || !ldapDN.isHex(value[i + 2]))
						throw error(s);
					buf.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
					i += 2;
				}
				else if (c == '\0' || c == '(' || c == ')' || c == '*')
					throw error(s);
				else
				{
					int n = (Char.IsHighSurrogate(c) && i + 1 < value.Length) ? 2 : 1;
					buf.AddRange(Encoding.UTF8.GetBytes(value.Substring(i, n)));
					i += n - 1;
				}
			}
			return Encoding.UTF8.GetString(buf.ToArray());
		}

		#endregion

		#region match

		/// <summary>
		/// Evaluates the filter against an entry (case-insensitive on string values);
		/// an item on an absent attribute is false.
		/// </summary>
		public bool match(ldapEntry entry)
		{
			switch (m_type)
			{
				case filterType.andFilter:
					foreach (ldapFilter sub in m_subFilters)
					{
						if (!sub.match(entry))
							return false;
					}
					return true;
				case filterType.orFilter:
					foreach (ldapFilter sub in m_subFilters)
					{
						if (sub.match(entry))
							return true;
					}
					return false;
				case filterType.notFilter:
					return !((ldapFilter)m_subFilters[0]).match(entry);
				case filterType.present:
				case filterType.equalityMatch:
				case filterType.substrings:
				case filterType.greaterOrEqual:
				case filterType.lessOrEqual:
				case filterType.approxMatch:
				case filterType.extensibleMatch:
					foreach (ldapAttribute attr in entry.Attributes)
					{
						if (!isAttributeOf(attr.Name))
							continue;
						if (m_type == filterType.present)
							return true;
						foreach (object value in attr.Values)
						{
							if (matchValue(ldapAttribute.valueToString(value)))
								return true;
						}
					}
					return m_bDnAttributes && matchDn(entry.Dn);
			}
			return false;
		}

		// the attribute values of the entry's DN (extensible match with :dn:)
		private bool matchDn(string dn)
		{
			foreach (ldapRDN rdn in new ldapDN(dn).RDNs)
			{
				foreach (ldapAVA ava in rdn.AVAs)
				{
					if (isAttributeOf(ava.attr) && matchValue(ava.value))
						return true;
				}
			}
			return false;
		}

		// entry attribute name is the filter's type with at least the filter's options
		private bool isAttributeOf(string name)
		{
			if (name == null)
				return false;
			if (m_desc == s_noAttribute)
				return true;
			string[] parts = name.Split(';');
			if (String.Compare(parts[0], m_desc.Type, StringComparison.OrdinalIgnoreCase) != 0)
				return false;
			foreach (string option in m_desc.Options)
			{
				bool bFound = false;
				for (int i = 1; i < parts.Length; i++)
				{
					if (String.Compare(parts[i], option, StringComparison.OrdinalIgnoreCase) == 0)
						bFound = true;
				}
				if (!bFound)
					return false;
			}
			return true;
		}

		private bool matchValue(string value)
		{
			if (value == null)
				return false;
			switch (m_type)
			{
				case filterType.equalityMatch:
					return String.Compare(value, m_assertion.Value, StringComparison.OrdinalIgnoreCase) == 0;
				case filterType.approxMatch:	// contains, as the backend's Groupware filter
					return value.IndexOf(m_assertion.Value, StringComparison.OrdinalIgnoreCase) >= 0;
				case filterType.greaterOrEqual:
					return compareValues(value, m_assertion.Value) >= 0;
				case filterType.lessOrEqual:
					return compareValues(value, m_assertion.Value) <= 0;
				case filterType.substrings:
					return m_substrings.match(value);
				case filterType.extensibleMatch:
					return String.Compare(value, m_assertion.Value, m_bExactRule ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) == 0;
			}
			return false;
		}

		// numerically when both are numbers, else ordinal ignoring case
		private static int compareValues(string a, string b)
		{
			NumberStyles ns = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint
				| NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;
			decimal da, db;
			if (Decimal.TryParse(a, ns, CultureInfo.InvariantCulture, out da)
				&& Decimal.TryParse(b, ns, CultureInfo.InvariantCulture, out db))
				return da.CompareTo(db);
			return String.Compare(a, b, StringComparison.OrdinalIgnoreCase);
		}

		#endregion
	}

	/// <summary>
	/// Assertion value of a filter item.
	/// </summary>
	public class ldapAttributeValueAssertion
	{
		private string m_value;

		/// <summary>
		/// Creates the assertion.
		/// </summary>
		public ldapAttributeValueAssertion(string value)
		{
			m_value = value;
		}

		/// <summary>
		/// Asserted value, unescaped.
		/// </summary>
		public string Value
		{
			get { return m_value; }
		}
	}

	/// <summary>
	/// Substrings of a substrings filter: initial*any*...*final.
	/// </summary>
	public class ldapSubstringsAssertion
	{
		private string m_initial;
		private ArrayList m_any;
		private string m_final;
		private string m_rawInitial;
		private ArrayList m_rawAny;
		private string m_rawFinal;

		/// <summary>
		/// Creates the assertion; initial and final may be null.
		/// </summary>
		public ldapSubstringsAssertion(string initial, ArrayList any, string final)
		{
			m_rawInitial = m_initial = initial;
			m_rawAny = any == null ? new ArrayList() : new ArrayList(any);
			m_any = new ArrayList(m_rawAny);
			m_rawFinal = m_final = final;
		}

		/// <summary>
		/// Initial substring, null when none.
		/// </summary>
		public string Initial
		{
			get { return m_initial; }
		}

		/// <summary>
		/// Any substrings (strings) in order.
		/// </summary>
		public ArrayList Any
		{
			get { return m_any; }
		}

		/// <summary>
		/// Final substring, null when none.
		/// </summary>
		public string Final
		{
			get { return m_final; }
		}

		/// <summary>
		/// Escapes the regular expression characters in Initial, Any and Final
		/// (from the original values, so calling it again changes nothing).
		/// </summary>
		public void escapeReqex()
		{
			m_initial = escapeRegexChars(m_rawInitial);
			m_any = new ArrayList(m_rawAny.Count);
			foreach (string s in m_rawAny)
				m_any.Add(escapeRegexChars(s));
			m_final = escapeRegexChars(m_rawFinal);
		}

		private static string escapeRegexChars(string s)
		{
			if (s == null)
				return null;
			StringBuilder sb = new StringBuilder(s.Length + 4);
			foreach (char c in s)
			{
				if ("\\*+?|{}[]()^$.".IndexOf(c) >= 0)
					sb.Append('\\');
				sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Matches a value, case-insensitive, on the original substrings.
		/// </summary>
		internal bool match(string value)
		{
			int nPos = 0;
			if (m_rawInitial != null)
			{
				if (!value.StartsWith(m_rawInitial, StringComparison.OrdinalIgnoreCase))
					return false;
				nPos = m_rawInitial.Length;
			}
			foreach (string any in m_rawAny)
			{
				int nIndex = value.IndexOf(any, nPos, StringComparison.OrdinalIgnoreCase);
				if (nIndex < 0)
					return false;
				nPos = nIndex + any.Length;
			}
			if (m_rawFinal != null)
			{
				if (value.Length - m_rawFinal.Length < nPos)
					return false;
				if (!value.EndsWith(m_rawFinal, StringComparison.OrdinalIgnoreCase))
					return false;
			}
			return true;
		}
	}
}
