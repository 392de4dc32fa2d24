namespace Dalvavia.Ldap
{
	/// <summary>
	/// Result of a request, sent through the request's connection.
	/// </summary>
	public class ldapResult
	{
		/// <summary>
		/// LDAP result codes (RFC 4511).
		/// </summary>
		public enum eResType
		{
			LDAP_SUCCESS					= 0,
			LDAP_PROTOCOL_ERROR				= 2,
			LDAP_SIZELIMIT_EXCEEDED			= 4,
			LDAP_NO_SUCH_OBJECT				= 32,
			LDAP_INVALID_DN_SYNTAX			= 34,
			LDAP_INVALID_CREDENTIALS		= 49,
			LDAP_UNWILLING_TO_PERFORM		= 53,
			LDAP_OBJECT_CLASS_VIOLATION		= 65,
			LDAP_OTHER						= 80,
		}

		private ldapRequest m_request;
		private eResType m_resCode;
		private string m_message;

		/// <summary>
		/// Creates a success result.
		/// </summary>
		public ldapResult(ldapRequest req) : this(req, eResType.LDAP_SUCCESS, "")
		{
		}

		/// <summary>
		/// Creates a result with a code and message.
		/// </summary>
		public ldapResult(ldapRequest req, eResType resCode, string message)
		{
			m_request = req;
			m_resCode = resCode;
			m_message = message;
		}

		/// <summary>
		/// Request answered.
		/// </summary>
		public ldapRequest Request
		{
			get { return m_request; }
		}

		/// <summary>
		/// Result code.
		/// </summary>
		public eResType ResCode
		{
			get { return m_resCode; }
		}

		/// <summary>
		/// Diagnostic message.
		/// </summary>
		public string Message
		{
			get { return m_message; }
		}

		/// <summary>
		/// Hands the result to the request's connection.
		/// </summary>
		public void sendResult()
		{
			m_request.Conn.sendResult(this);
		}
	}

	/// <summary>
	/// Search done result (success).
	/// </summary>
	public class ldapSearchResult : ldapResult
	{
		/// <summary>
		/// Creates the search done result.
		/// </summary>
		public ldapSearchResult(ldapRequest req, int nEntries) : base(req)
		{
		}
	}

	/// <summary>
	/// One search result entry.
	/// </summary>
	public class ldapSearchEntryResult : ldapResult
	{
		private ldapEntry m_entry;

		/// <summary>
		/// Creates an entry result.
		/// </summary>
		public ldapSearchEntryResult(ldapRequest req, ldapEntry entry) : base(req)
		{
			m_entry = entry;
		}

		/// <summary>
		/// The entry.
		/// </summary>
		public ldapEntry Entry
		{
			get { return m_entry; }
		}
	}
}
