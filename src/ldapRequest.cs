using System;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Client connection a request came on; the host implements it and sends the results.
	/// </summary>
	public abstract class ldapConnection
	{
		private int m_connID;
		private string m_bindName;
		private string m_bindPassword;

		/// <summary>
		/// Connection number.
		/// </summary>
		public int ConnID
		{
			get { return m_connID; }
			set { m_connID = value; }
		}

		/// <summary>
		/// Name bound on the connection, null when not bound.
		/// </summary>
		public string BindName
		{
			get { return m_bindName; }
			set { m_bindName = value; }
		}

		/// <summary>
		/// Password bound on the connection, null when not bound.
		/// </summary>
		public string BindPassword
		{
			get { return m_bindPassword; }
			set { m_bindPassword = value; }
		}

		/// <summary>
		/// Sends a result (entry or done) to the client.
		/// </summary>
		/// <param name="res">Result to send.</param>
		public abstract void sendResult(ldapResult res);
	}

	/// <summary>
	/// One LDAP operation (message) in progress.
	/// </summary>
	public class ldapOperation
	{
		private volatile bool m_abandon;

		/// <summary>
		/// Set when the client abandoned the operation.
		/// </summary>
		public bool Abandon
		{
			get { return m_abandon; }
			set { m_abandon = value; }
		}
	}

	/// <summary>
	/// The database (backend) a request goes to.
	/// </summary>
	public class ldapBackend
	{
		private string m_suffix;
		private object m_cfg;

		/// <summary>
		/// Suffix DN of the database.
		/// </summary>
		public string Suffix
		{
			get { return m_suffix; }
			set { m_suffix = value; }
		}

		/// <summary>
		/// Backend's own configuration.
		/// </summary>
		public object Cfg
		{
			get { return m_cfg; }
			set { m_cfg = value; }
		}
	}

	/// <summary>
	/// Base of the LDAP requests (slapd's Operation).
	/// </summary>
	public abstract class ldapRequest
	{
		private ldapConnection m_conn;
		private ldapOperation m_op;
		private ldapBackend m_backend;
		private string m_dn;

		/// <summary>
		/// Creates an empty request.
		/// </summary>
		public ldapRequest()
		{
		}

		/// <summary>
		/// Copies connection, operation, backend and DN of another request.
		/// </summary>
		public ldapRequest(ldapRequest req)
		{
			m_conn = req.m_conn;
			m_op = req.m_op;
			m_backend = req.m_backend;
			m_dn = req.m_dn;
		}

		/// <summary>
		/// Connection of the request.
		/// </summary>
		public ldapConnection Conn
		{
			get { return m_conn; }
			set { m_conn = value; }
		}

		/// <summary>
		/// Operation of the request.
		/// </summary>
		public ldapOperation Op
		{
			get { return m_op; }
			set { m_op = value; }
		}

		/// <summary>
		/// Backend the request goes to.
		/// </summary>
		public ldapBackend Backend
		{
			get { return m_backend; }
			set { m_backend = value; }
		}

		/// <summary>
		/// Target DN of the request.
		/// </summary>
		public string Dn
		{
			get { return m_dn; }
			set { m_dn = value; }
		}

		/// <summary>
		/// Runs the request and sends its results; a request type that the backend does not
		/// implement answers unwillingToPerform.
		/// </summary>
		/// <returns>0 when processed, else the LDAP result code sent.</returns>
		public virtual int processRequest()
		{
			ldapResult res = new ldapResult(this, ldapResult.eResType.LDAP_UNWILLING_TO_PERFORM, "[$ex_operation_not_supported]");
			res.sendResult();
			return (int)ldapResult.eResType.LDAP_UNWILLING_TO_PERFORM;
		}
	}
}
