using System;
using System.Collections;
using System.Text;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Attribute description (RFC 4512): attribute type (keystring or numeric OID) and ;options.
	/// </summary>
	public class ldapAttributeDescription
	{
		private string m_name;
		private string m_type;
		private string[] m_options;

		/// <summary>
		/// Parses an attribute description.
		/// </summary>
		/// <exception cref="LdapException">LDAP_PROTOCOL_ERROR when malformed.</exception>
		public ldapAttributeDescription(string name)
		{
			if (name == null)
				throw error(name);
			int nLen = scanOid(name, 0);
			if (nLen <= 0)
				throw error(name);
			m_name = name;
			m_type = name.Substring(0, nLen);
			ArrayList options = new ArrayList();
			int nPos = nLen;
			while (nPos < name.Length)
			{
				if (name[nPos] != ';')
					throw error(name);
				int nStart = ++nPos;
				while (nPos < name.Length && isKeyChar(name[nPos]))
					nPos++;
				if (nPos == nStart)
					throw error(name);
				options.Add(name.Substring(nStart, nPos - nStart));
			}
			m_options = (string[])options.ToArray(typeof(string));
		}

		/// <summary>
		/// The whole description as written (e.g. userCertificate;binary).
		/// </summary>
		public string Name
		{
			get { return m_name; }
		}

		/// <summary>
		/// Attribute type, without options.
		/// </summary>
		internal string Type
		{
			get { return m_type; }
		}

		/// <summary>
		/// Options, without the ';'.
		/// </summary>
		internal string[] Options
		{
			get { return m_options; }
		}

		/// <summary>
		/// Compares the names case-insensitively.
		/// </summary>
		public int CompareTo(ldapAttributeDescription other)
		{
			if (other == null)
				return 1;
			return String.Compare(m_name, other.m_name, StringComparison.OrdinalIgnoreCase);
		}

		private static LdapException error(string name)
		{
			return new LdapException("[$ex_invalid_attr_desc|" + name + "]", ldapResult.eResType.LDAP_PROTOCOL_ERROR);
		}

		internal static bool isKeyChar(char c)
		{
			return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-';
		}

		/// <summary>
		/// Length of the oid (descr or numericoid, RFC 4512) starting at nPos, 0 when none.
		/// </summary>
		internal static int scanOid(string s, int nPos)
		{
			int i = nPos;
			if (i >= s.Length)
				return 0;
			char c = s[i];
			if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
			{
				while (i < s.Length && isKeyChar(s[i]))
					i++;
				return i - nPos;
			}
			// numericoid = number 1*( DOT number ), number = DIGIT / ( LDIGIT 1*DIGIT )
			int nNumbers = 0;
			while (true)
			{
				int nStart = i;
				while (i < s.Length && s[i] >= '0' && s[i] <= '9')
					i++;
				if (i == nStart || (s[nStart] == '0' && i - nStart > 1))
					return 0;
				nNumbers++;
				if (i + 1 < s.Length && s[i] == '.' && s[i + 1] >= '0' && s[i + 1] <= '9')
				{
					i++;
					continue;
				}
				break;
			}
			if (nNumbers < 2)
				return 0;
			if (i < s.Length && (s[i] == '.' || isKeyChar(s[i])))
				return 0;
			return i - nPos;
		}
	}

	/// <summary>
	/// A requested attribute name of a search ("*", "+", "1.1" or a description).
	/// </summary>
	public class ldapAttributeName
	{
		private string m_name;
		private ldapAttributeDescription m_desc;

		/// <summary>
		/// Creates the name; a valid description other than "1.1" is parsed.
		/// </summary>
		public ldapAttributeName(string name)
		{
			m_name = name;
			if (name != null && name != "*" && name != "+" && name != "1.1")
			{
				try
				{
					m_desc = new ldapAttributeDescription(name);
				}
				catch (LdapException)
				{
					m_desc = null;
				}
			}
		}

		/// <summary>
		/// The name as requested.
		/// </summary>
		public string Name
		{
			get { return m_name; }
		}

		/// <summary>
		/// Parsed description, null for "*", "+", "1.1" and invalid names.
		/// </summary>
		public ldapAttributeDescription AttributeDescription
		{
			get { return m_desc; }
		}
	}

	/// <summary>
	/// Requested attribute names (ldapAttributeName) of a search.
	/// </summary>
	public class ldapAttributeNames : ArrayList
	{
		/// <summary>
		/// Creates an empty list.
		/// </summary>
		public ldapAttributeNames()
		{
		}

		/// <summary>
		/// True when the list is exactly "1.1" (no attributes).
		/// </summary>
		public bool IsOid11
		{
			get { return Count == 1 && ((ldapAttributeName)this[0]).Name == "1.1"; }
		}

		/// <summary>
		/// Names joined by ','.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < Count; i++)
			{
				if (i > 0)
					sb.Append(',');
				sb.Append(((ldapAttributeName)this[i]).Name);
			}
			return sb.ToString();
		}
	}
}
