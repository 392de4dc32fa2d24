using System;
using System.Collections;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// LDAP modify request.
	/// </summary>
	public class ldapModifyRequest : ldapRequest
	{
		private ldapModList m_modList;

		/// <summary>
		/// Creates a modify request with no modifications.
		/// </summary>
		public ldapModifyRequest()
		{
			m_modList = new ldapModList();
		}

		/// <summary>
		/// Copies another modify request (the modification list is shared).
		/// </summary>
		public ldapModifyRequest(ldapModifyRequest req) : base(req)
		{
			m_modList = req.m_modList;
		}

		/// <summary>
		/// Modifications to apply, in order.
		/// </summary>
		public ldapModList ModList
		{
			get { return m_modList; }
		}
	}

	/// <summary>
	/// List of modifications of a modify request.
	/// </summary>
	public class ldapModList
	{
		private ArrayList m_mods = new ArrayList();

		/// <summary>
		/// The ldapModification items.
		/// </summary>
		public ArrayList Mods
		{
			get { return m_mods; }
		}
	}

	/// <summary>
	/// One modification: operation, attribute description and values.
	/// </summary>
	public class ldapModification
	{
		/// <summary>
		/// Modification operation (RFC 4511).
		/// </summary>
		public enum eOpType
		{
			Add		= 0,
			Delete	= 1,
			Replace	= 2,
		}

		private eOpType m_opType;
		private ldapAttributeDescription m_desc;
		private ArrayList m_values;

		/// <summary>
		/// Creates a modification.
		/// </summary>
		/// <param name="op">Operation.</param>
		/// <param name="attributeDescription">Attribute description (null = unset); LdapException when malformed.</param>
		/// <param name="values">Values.</param>
		public ldapModification(eOpType op, string attributeDescription, params string[] values)
		{
			m_opType = op;
			if (attributeDescription != null)
				m_desc = new ldapAttributeDescription(attributeDescription);
			m_values = new ArrayList();
			if (values != null)
				m_values.AddRange(values);
		}

		/// <summary>
		/// Attribute type (the description without options), null when unset.
		/// </summary>
		public string Type
		{
			get { return m_desc == null ? null : m_desc.Type; }
		}

		/// <summary>
		/// Attribute description, null when unset.
		/// </summary>
		public ldapAttributeDescription AttributeDescription
		{
			get { return m_desc; }
		}

		/// <summary>
		/// Operation.
		/// </summary>
		public eOpType OpType
		{
			get { return m_opType; }
		}

		/// <summary>
		/// Values (strings).
		/// </summary>
		public ArrayList Values
		{
			get { return m_values; }
		}
	}
}
