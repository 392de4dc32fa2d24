using System.Collections;
using Dalvavia.Groupware;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Groupware sessions of the backend and its pending operations
	/// </summary>
	public class gwConnectionManager
	{
		private gwLdapConfig m_cfg;
		private ArrayList m_sessions;
		private Hashtable m_pendingOps;

		public gwConnectionManager(gwLdapConfig cfg)
		{
			m_cfg = cfg;
			m_sessions = new ArrayList();
			m_pendingOps = new Hashtable();
		}

		/// <summary>
		/// find or create a free session for the credentials bound on the request's connection and lock it;
		/// without a bind the configured user is used and no group is checked
		/// </summary>
		/// <param name="req">request to serve</param>
		/// <returns>locked session</returns>
		public gwSession getUnlockedGWSessionAndLockIt(ldapRequest req)
		{
			gwMappings mappings = m_cfg.MappingsCollection.DefaultOrFirstMappings;
			bool bBound = req.Conn.BindName != null;
			string userName = bBound ? req.Conn.BindName : mappings.getSettings(ldapConfigItem.eSettings.UserName);
			string userPwd = bBound ? req.Conn.BindPassword : mappings.getSettings(ldapConfigItem.eSettings.UserPwd);
			if (userName == null) userName = "";
			if (userPwd == null) userPwd = "";
			lock (m_sessions)
			{
				foreach (gwSession ses in m_sessions)
				{
					if (ses.lockFor(userName, userPwd))
						return ses;
				}
				GWSession gwSes = mappings.createSession(userName, userPwd, bBound);
				gwSession newSes = new gwSession(gwSes, mappings, userName, userPwd);
				newSes.lockFor(userName, userPwd);
				m_sessions.Add(newSes);
				return newSes;
			}
		}

		/// <summary>
		/// register the operation as pending
		/// </summary>
		public void statAddPendingOp(ldapOperation op, ldapRequest req)
		{
			lock (m_pendingOps)
				m_pendingOps[op] = req;
		}

		/// <summary>
		/// the operation is no more pending
		/// </summary>
		public void statRemPendingOp(ldapOperation op)
		{
			lock (m_pendingOps)
				m_pendingOps.Remove(op);
		}
	}
}
