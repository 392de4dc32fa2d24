using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Distinguished name parsed from its RFC 4514 string form.
	/// </summary>
	public class ldapDN
	{
		private ArrayList m_rdns;
		private string m_str;
		private int m_pos;

		/// <summary>
		/// Parses a DN; RDNs separated by ',' (or ';'), AVAs by '+', spaces around separators ignored,
		/// "" is the DN with no RDNs.
		/// </summary>
		/// <exception cref="LdapException">LDAP_INVALID_DN_SYNTAX when malformed.</exception>
		public ldapDN(string dn)
		{
			if (dn == null)
				throw error("null");
			m_rdns = new ArrayList();
			m_str = dn;
			m_pos = 0;
			skipSpaces();
			while (m_pos < m_str.Length)
			{
				m_rdns.Add(parseRDN());
				skipSpaces();
				if (m_pos >= m_str.Length)
					break;
				if (m_str[m_pos] != ',' && m_str[m_pos] != ';')
					throw error(m_str);
				m_pos++;
				skipSpaces();
				if (m_pos >= m_str.Length)
					throw error(m_str);
			}
			m_str = null;
		}

		/// <summary>
		/// RDNs (ldapRDN), leftmost first.
		/// </summary>
		public ArrayList RDNs
		{
			get { return m_rdns; }
		}

		/// <summary>
		/// RFC 4514 string: values escaped, no spaces around separators.
		/// </summary>
		public string ToString2()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < m_rdns.Count; i++)
			{
				if (i > 0)
					sb.Append(',');
				sb.Append(((ldapRDN)m_rdns[i]).ToString2());
			}
			return sb.ToString();
		}

		private static LdapException error(string dn)
		{
			return new LdapException("[$ex_invalid_dn|" + dn + "]", ldapResult.eResType.LDAP_INVALID_DN_SYNTAX);
		}

		private void skipSpaces()
		{
			while (m_pos < m_str.Length && m_str[m_pos] == ' ')
				m_pos++;
		}

		private ldapRDN parseRDN()
		{
			ArrayList avas = new ArrayList(1);
			while (true)
			{
				skipSpaces();
				string type = parseType();
				skipSpaces();
				if (m_pos >= m_str.Length || m_str[m_pos] != '=')
					throw error(m_str);
				m_pos++;
				skipSpaces();
				avas.Add(parseValue(type));
				skipSpaces();
				if (m_pos < m_str.Length && m_str[m_pos] == '+')
				{
					m_pos++;
					continue;
				}
				break;
			}
			return new ldapRDN(avas, ldapRDN.dnFormat.LDAP_DN_FORMAT_LDAPV3);
		}

		// attributeType = descr / numericoid (RFC 4512)
		private string parseType()
		{
			int nStart = m_pos;
			int nLen = ldapAttributeDescription.scanOid(m_str, m_pos);
			if (nLen <= 0)
				throw error(m_str);
			m_pos += nLen;
			return m_str.Substring(nStart, nLen);
		}

		private ldapAVA parseValue(string type)
		{
			if (m_pos < m_str.Length && m_str[m_pos] == '#')
				return parseHexValue(type);

			List<byte> buf = new List<byte>();
			int nKeep = 0;	// bytes up to the last char that is not an unescaped space
			while (m_pos < m_str.Length)
			{
				char c = m_str[m_pos];
				if (c == ',' || c == ';' || c == '+')
					break;
				if (c == '\\')
				{
					m_pos++;
					if (m_pos >= m_str.Length)
						throw error(m_str);
					char c2 = m_str[m_pos];
					if (isHex(c2))
					{
						if (m_pos + 1 >= m_str.Length || !isHex(m_str[m_pos + 1]))
							throw error(m_str);
						buf.Add(Convert.ToByte(m_str.Substring(m_pos, 2), 16));
						m_pos += 2;
					}
					else if (" \"#+,;<=>\\".IndexOf(c2) >= 0)
					{
						buf.Add((byte)c2);
						m_pos++;
					}
					else
						throw error(m_str);
					nKeep = buf.Count;
					continue;
				}
				if (c == '"' || c == '<' || c == '>' || c == '\0')
					throw error(m_str);
				int n = (Char.IsHighSurrogate(c) && m_pos + 1 < m_str.Length) ? 2 : 1;
				buf.AddRange(Encoding.UTF8.GetBytes(m_str.Substring(m_pos, n)));
				m_pos += n;
				if (c != ' ')
					nKeep = buf.Count;
			}
			string value;
			try
			{
				value = new UTF8Encoding(false, true).GetString(buf.ToArray(), 0, nKeep);
			}
			catch (ArgumentException)
			{
				throw error(m_str);
			}
			return new ldapAVA(type, value, (uint)ldapRDN.dnFormat.LDAP_DN_FORMAT_LDAPV3);
		}

		// '#' hexstring: the BER encoding of the value
		private ldapAVA parseHexValue(string type)
		{
			int nStart = m_pos;
			m_pos++;
			while (m_pos < m_str.Length && isHex(m_str[m_pos]))
				m_pos++;
			int nDigits = m_pos - nStart - 1;
			if (nDigits == 0 || nDigits % 2 != 0)
				throw error(m_str);
			string hexForm = m_str.Substring(nStart, m_pos - nStart);
			byte[] ber = new byte[nDigits / 2];
			for (int i = 0; i < ber.Length; i++)
				ber[i] = Convert.ToByte(hexForm.Substring(1 + 2 * i, 2), 16);
			string value = berString(ber);
			if (value == null)
				value = hexForm;
			ldapAVA ava = new ldapAVA(type, value, (uint)ldapRDN.dnFormat.LDAP_DN_FORMAT_LDAPV3);
			ava.setHexForm(hexForm);
			return ava;
		}

		// contents of a BER string (OCTET STRING, UTF8String, PrintableString, T61String,
		// IA5String, BMPString), null for anything else
		private static string berString(byte[] ber)
		{
			if (ber.Length < 2)
				return null;
			int nLen = ber[1];
			int nOff = 2;
			if ((nLen & 0x80) != 0)
			{
				int nBytes = nLen & 0x7f;
				if (nBytes == 0 || nBytes > 3 || ber.Length < 2 + nBytes)
					return null;
				nLen = 0;
				for (int i = 0; i < nBytes; i++)
					nLen = (nLen << 8) | ber[2 + i];
				nOff = 2 + nBytes;
			}
			if (nOff + nLen != ber.Length)
				return null;
			switch (ber[0])
			{
				case 0x04:
				case 0x0C:
				case 0x13:
				case 0x14:
				case 0x16:
					return Encoding.UTF8.GetString(ber, nOff, nLen);
				case 0x1E:
					return Encoding.BigEndianUnicode.GetString(ber, nOff, nLen);
			}
			return null;
		}

		internal static bool isHex(char c)
		{
			return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
		}
	}

	/// <summary>
	/// Relative distinguished name: one or more AVAs.
	/// </summary>
	public class ldapRDN
	{
		/// <summary>
		/// DN string formats.
		/// </summary>
		public enum dnFormat
		{
			LDAP_DN_FORMAT_LDAPV3	= 0x0010,
		}

		private ArrayList m_avas;

		/// <summary>
		/// Creates an RDN from ldapAVA items.
		/// </summary>
		public ldapRDN(ArrayList avas, dnFormat format)
		{
			m_avas = avas;
		}

		/// <summary>
		/// AVAs (ldapAVA) of the RDN.
		/// </summary>
		public ArrayList AVAs
		{
			get { return m_avas; }
		}

		/// <summary>
		/// RFC 4514 string of the RDN (AVAs joined by '+').
		/// </summary>
		public string ToString2()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < m_avas.Count; i++)
			{
				if (i > 0)
					sb.Append('+');
				sb.Append(((ldapAVA)m_avas[i]).ToString2());
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// Attribute type and value of an RDN.
	/// </summary>
	public class ldapAVA
	{
		/// <summary>
		/// Attribute type as written.
		/// </summary>
		public string attr;
		/// <summary>
		/// Value, unescaped.
		/// </summary>
		public string value;

		private string m_hexForm;
		private string m_hexValue;

		/// <summary>
		/// Creates an AVA.
		/// </summary>
		public ldapAVA(string attr, string value, uint flags)
		{
			this.attr = attr;
			this.value = value;
		}

		internal void setHexForm(string hexForm)
		{
			m_hexForm = hexForm;
			m_hexValue = value;
		}

		/// <summary>
		/// type=value with the value escaped per RFC 4514 section 2.4 ('#hex' values as read).
		/// </summary>
		public string ToString2()
		{
			if (m_hexForm != null && value == m_hexValue)
				return attr + "=" + m_hexForm;
			return attr + "=" + escapeValue(value);
		}

		/// <summary>
		/// Escapes a value per RFC 4514 section 2.4.
		/// </summary>
		internal static string escapeValue(string value)
		{
			if (value == null)
				return "";
			StringBuilder sb = new StringBuilder(value.Length + 4);
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if ("\"+,;<>\\".IndexOf(c) >= 0)
					sb.Append('\\').Append(c);
				else if (c == '\0')
					sb.Append("\\00");
				else if (i == 0 && (c == ' ' || c == '#'))
					sb.Append('\\').Append(c);
				else if (i == value.Length - 1 && c == ' ')
					sb.Append("\\ ");
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
