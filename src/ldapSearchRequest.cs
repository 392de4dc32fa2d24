using System;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// LDAP search request.
	/// </summary>
	public class ldapSearchRequest : ldapRequest
	{
		/// <summary>
		/// Search scope (RFC 4511).
		/// </summary>
		public enum eScope
		{
			LDAP_SCOPE_BASE		= 0,
			LDAP_SCOPE_ONELEVEL	= 1,
			LDAP_SCOPE_SUBTREE	= 2,
		}

		private eScope m_scope = eScope.LDAP_SCOPE_BASE;
		private int m_slimit;
		private int m_tlimit;
		private bool m_attrsOnly;
		private ldapFilter m_filter;
		private ldapAttributeNames m_attributeNames;

		/// <summary>
		/// Creates a search request with the filter (objectClass=*).
		/// </summary>
		public ldapSearchRequest()
		{
			m_filter = new ldapFilter("(objectClass=*)");
		}

		/// <summary>
		/// Copies another search request.
		/// </summary>
		public ldapSearchRequest(ldapSearchRequest req) : base(req)
		{
			m_scope = req.m_scope;
			m_slimit = req.m_slimit;
			m_tlimit = req.m_tlimit;
			m_attrsOnly = req.m_attrsOnly;
			m_filter = req.m_filter;
			m_attributeNames = req.m_attributeNames;
		}

		/// <summary>
		/// Base object DN (the request's Dn).
		/// </summary>
		public string Base
		{
			get { return Dn; }
			set { Dn = value; }
		}

		/// <summary>
		/// Search scope.
		/// </summary>
		public eScope Scope
		{
			get { return m_scope; }
			set { m_scope = value; }
		}

		/// <summary>
		/// Size limit, 0 = none.
		/// </summary>
		public int Slimit
		{
			get { return m_slimit; }
			set { m_slimit = value; }
		}

		/// <summary>
		/// Time limit in seconds, 0 = none.
		/// </summary>
		public int Tlimit
		{
			get { return m_tlimit; }
			set { m_tlimit = value; }
		}

		/// <summary>
		/// Return attribute types only, no values.
		/// </summary>
		public bool AttrsOnly
		{
			get { return m_attrsOnly; }
			set { m_attrsOnly = value; }
		}

		/// <summary>
		/// Parsed search filter.
		/// </summary>
		public ldapFilter LdapFilter
		{
			get { return m_filter; }
			set { m_filter = value; }
		}

		/// <summary>
		/// Search filter as text; setting it parses it (LdapException LDAP_PROTOCOL_ERROR when malformed).
		/// </summary>
		public string LdapFilterStr
		{
			get { return m_filter == null ? null : m_filter.ToString(); }
			set { m_filter = new ldapFilter(value); }
		}

		/// <summary>
		/// Requested attributes, null = all user attributes.
		/// </summary>
		public ldapAttributeNames AttributeNames
		{
			get { return m_attributeNames; }
			set { m_attributeNames = value; }
		}
	}
}
