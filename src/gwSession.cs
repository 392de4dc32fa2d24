using System;
using System.Collections;
using Dalvavia.Groupware;
using Dalvavia.Groupware.LdapExt;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Groupware session of the backend, locked by the request that uses it
	/// </summary>
	public class gwSession
	{
		private GWSession m_gwSession;
		private gwMappings m_selectedMappings;
		private string m_userName;
		private string m_userPwd;
		private bool m_bLocked;

		public gwSession(GWSession ses, gwMappings selectedMappings, string userName, string userPwd)
		{
			m_gwSession = ses;
			m_selectedMappings = selectedMappings;
			m_userName = userName;
			m_userPwd = userPwd;
		}

		public GWSession GwSession	{get{return m_gwSession;}}
		public gwMappings SelectedMappings	{get{return m_selectedMappings;}}

		/// <summary>
		/// lock the session for a request if it's free and opened for the credentials
		/// </summary>
		/// <returns>true if locked</returns>
		internal bool lockFor(string userName, string userPwd)
		{
			if (m_bLocked || m_userName != userName || m_userPwd != userPwd)
				return false;
			m_bLocked = true;
			return true;
		}

		public void Unlock()
		{
			m_bLocked = false;
		}

		/// <summary>
		/// find the Groupware object of the ldap dn
		/// </summary>
		/// <param name="dn">ldap dn</param>
		/// <param name="suffix">backend suffix, stands for the mappings base uid</param>
		/// <param name="mappings">mappings to follow</param>
		/// <returns>uid of the object</returns>
		public UID dn2uid(string dn, string suffix, gwMappings mappings)
		{
			ldapDN objDN = new ldapDN(dn);
			ldapDN suffixDN = new ldapDN(suffix);
			int nLevels = objDN.RDNs.Count - suffixDN.RDNs.Count;
			if (nLevels < 0)
				throw new LdapException("[$ex_dn_out_of_suffix|" + dn + "]", ldapResult.eResType.LDAP_NO_SUCH_OBJECT);
			for (int i = 0; i < suffixDN.RDNs.Count; i++)
			{
				if (String.Compare(((ldapRDN)objDN.RDNs[nLevels + i]).ToString2(), ((ldapRDN)suffixDN.RDNs[i]).ToString2(), true) != 0)
					throw new LdapException("[$ex_dn_out_of_suffix|" + dn + "]", ldapResult.eResType.LDAP_NO_SUCH_OBJECT);
			}

			valueTranslator tr = new valueTranslator(m_gwSession);
			UID uid = mappings.getBaseUid();
			for (int nLevel = 1; nLevel <= nLevels; nLevel++)
			{
				ldapRDN rdn = (ldapRDN)objDN.RDNs[nLevels - nLevel];
				BooleanExpression parentFilter = mappings.ReadOnlyFlat ? new Yes() : childrenFilter(uid, nLevel);
				UID childUid = null;
				foreach (gwClassMapped clsMapped in mappings.Classes)
				{
					ArrayList filters = new ArrayList(3);
					filters.Add(parentFilter);
					filters.Add(clsMapped.thisClassFilter);
					filters.Add(clsMapped.getRdnFilters(rdn, tr));
					Row[] rows = m_gwSession.Select(new int[]{GWObjectDataClass.eProperty.UID}, helperClass.sAnd(filters));
					if (rows.Length > 0)
					{
						childUid = m_gwSession.RowsToObjects(rows)[0].UID;
						break;
					}
				}
				if (childUid == null)
					throw new LdapException("[$ex_dn_not_found|" + dn + "]", ldapResult.eResType.LDAP_NO_SUCH_OBJECT);
				uid = childUid;
			}
			return uid;
		}

		/// <summary>
		/// children of the parent, the links translated at this level count as their targets
		/// </summary>
		private BooleanExpression childrenFilter(UID parentUid, int nLevel)
		{
			ArrayList orFilters = new ArrayList();
			BooleanExpression parentFilter = new Eq(GWObjectDataClass.eProperty.PrimeParent, parentUid);
			orFilters.Add(parentFilter);
			Row[] rows = m_gwSession.Select(new int[]{GWObjectDataClass.eProperty.UID, GWObjectDataClass.eProperty.DataClass},
				new And(parentFilter, new Eq(GWObjectDataClass.eProperty.DataClass, (AnsiStringType)GWLdapVirtualLink.ImplementDataClass)));
			foreach (GWObjectBase obj in m_gwSession.RowsToObjects(rows))
			{
				GWLdapVirtualLink link = (GWLdapVirtualLink)obj;
				if (link.TranslateLevel == nLevel)
					orFilters.Add(new Eq(GWObjectDataClass.eProperty.UID, link.AbsoluteLinkTarget));
			}
			return helperClass.sOr(orFilters);
		}
	}
}
