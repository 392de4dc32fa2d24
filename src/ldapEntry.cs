using System;
using System.Collections;
using System.Text;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// LDAP entry: DN and attributes.
	/// </summary>
	public class ldapEntry
	{
		private string m_dn;
		private ldapAttributes m_attributes;

		/// <summary>
		/// Creates an entry with no DN.
		/// </summary>
		public ldapEntry() : this(null)
		{
		}

		/// <summary>
		/// Creates an entry with the given DN.
		/// </summary>
		public ldapEntry(string dn)
		{
			m_dn = dn;
			m_attributes = new ldapAttributes();
		}

		/// <summary>
		/// DN of the entry.
		/// </summary>
		public string Dn
		{
			get { return m_dn; }
			set { m_dn = value; }
		}

		/// <summary>
		/// Attributes of the entry.
		/// </summary>
		public ldapAttributes Attributes
		{
			get { return m_attributes; }
		}

		/// <summary>
		/// Tests the entry against the request's filter (no filter: true).
		/// </summary>
		public bool testFilter(ldapSearchRequest req)
		{
			return req == null || req.LdapFilter == null || req.LdapFilter.match(this);
		}

		/// <summary>
		/// Checks the entry: its structuralObjectClass value must be one of its objectClass values.
		/// </summary>
		/// <exception cref="LdapException">LDAP_OBJECT_CLASS_VIOLATION.</exception>
		public void schemaCheck(ldapBackend backend)
		{
			ldapAttribute structural = m_attributes.findAttribute("structuralObjectClass");
			if (structural == null)
				return;
			ldapAttribute objectClass = m_attributes.findAttribute("objectClass");
			foreach (object sc in structural.Values)
			{
				bool bFound = false;
				if (objectClass != null)
				{
					foreach (object oc in objectClass.Values)
					{
						if (String.Compare(ldapAttribute.valueToString(oc), ldapAttribute.valueToString(sc), StringComparison.OrdinalIgnoreCase) == 0)
						{
							bFound = true;
							break;
						}
					}
				}
				if (!bFound)
					throw new LdapException("[$ex_object_class_violation|" + m_dn + "|" + ldapAttribute.valueToString(sc) + "]",
						ldapResult.eResType.LDAP_OBJECT_CLASS_VIOLATION);
			}
		}
	}

	/// <summary>
	/// LDAP attribute: name and values (string or byte[]).
	/// </summary>
	public class ldapAttribute
	{
		private string m_name;
		private ldapAttributeValues m_values;

		/// <summary>
		/// Creates an attribute with no values.
		/// </summary>
		public ldapAttribute(string name)
		{
			m_name = name;
			m_values = new ldapAttributeValues();
		}

		/// <summary>
		/// Creates an attribute with one value.
		/// </summary>
		public ldapAttribute(string name, object value) : this(name)
		{
			if (value != null)
				m_values.Add(value);
		}

		/// <summary>
		/// Attribute description as written.
		/// </summary>
		public string Name
		{
			get { return m_name; }
		}

		/// <summary>
		/// Values of the attribute.
		/// </summary>
		public ldapAttributeValues Values
		{
			get { return m_values; }
		}

		/// <summary>
		/// Copy of the attribute, with or without its values.
		/// </summary>
		public ldapAttribute Clone(bool withValues)
		{
			ldapAttribute res = new ldapAttribute(m_name);
			if (withValues)
				res.m_values.AddRange(m_values);
			return res;
		}

		/// <summary>
		/// Text of a value: a string itself, byte[] as UTF-8.
		/// </summary>
		internal static string valueToString(object value)
		{
			if (value == null)
				return null;
			if (value is byte[])
				return Encoding.UTF8.GetString((byte[])value);
			return value.ToString();
		}
	}

	/// <summary>
	/// Values of an attribute.
	/// </summary>
	public class ldapAttributeValues : ArrayList
	{
		/// <summary>
		/// Moves the given value to the front (swaps it with the first one); strings compare
		/// case-insensitively when no exact match exists.
		/// </summary>
		/// <returns>true when the value was found.</returns>
		public bool SwapValues(object value)
		{
			int nIndex = indexOfValue(value, false);
			if (nIndex < 0)
				nIndex = indexOfValue(value, true);
			if (nIndex < 0)
				return false;
			if (nIndex > 0)
			{
				object tmp = this[0];
				this[0] = this[nIndex];
				this[nIndex] = tmp;
			}
			return true;
		}

		private int indexOfValue(object value, bool ignoreCase)
		{
			string sValue = ldapAttribute.valueToString(value);
			for (int i = 0; i < Count; i++)
			{
				object v = this[i];
				if (v is byte[] && value is byte[])
				{
					if (((IStructuralEquatable)v).Equals(value, StructuralComparisons.StructuralEqualityComparer))
						return i;
				}
				else if (String.Compare(ldapAttribute.valueToString(v), sValue,
					ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == 0)
					return i;
			}
			return -1;
		}
	}

	/// <summary>
	/// Attributes of an entry.
	/// </summary>
	public class ldapAttributes : ArrayList
	{
		/// <summary>
		/// Creates an empty list.
		/// </summary>
		public ldapAttributes()
		{
		}

		/// <summary>
		/// Copies the list (the same ldapAttribute objects).
		/// </summary>
		public ldapAttributes(ldapAttributes attributes) : base(attributes)
		{
		}

		/// <summary>
		/// Finds an attribute by name, case-insensitive; null when missing.
		/// </summary>
		public ldapAttribute findAttribute(string name)
		{
			foreach (ldapAttribute attr in this)
			{
				if (String.Compare(attr.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
					return attr;
			}
			return null;
		}
	}
}
