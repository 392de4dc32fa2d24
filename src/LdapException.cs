using System;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Exception of the LDAP model; carries the LDAP result code to send back.
	/// </summary>
	public class LdapException : Exception
	{
		private ldapResult.eResType m_resCode = ldapResult.eResType.LDAP_SUCCESS;

		/// <summary>
		/// Creates an exception with no particular result code (LDAP_SUCCESS).
		/// </summary>
		/// <param name="message">Message (may be null).</param>
		public LdapException(string message) : base(message)
		{
		}

		/// <summary>
		/// Creates an exception with the result code to send.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="resCode">LDAP result code.</param>
		public LdapException(string message, ldapResult.eResType resCode) : base(message)
		{
			m_resCode = resCode;
		}

		/// <summary>
		/// LDAP result code of the failure; LDAP_SUCCESS when none was given.
		/// </summary>
		public ldapResult.eResType LdapResCode
		{
			get { return m_resCode; }
		}
	}
}
