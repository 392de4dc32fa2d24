using Dalvavia.Groupware;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// translates values between Groupware and LDAP forms (uid - object name)
	/// </summary>
	public class valueTranslator
	{
		private GWSession m_session;

		public valueTranslator(GWSession ses)
		{
			m_session = ses;
		}

		public GWSession getSession()
		{
			return m_session;
		}

		/// <summary>
		/// name of the object
		/// </summary>
		public string uid2name(UID uid)
		{
			return m_session.GetObject(uid).Name;
		}

		/// <summary>
		/// uid of the object with the name
		/// </summary>
		public UID name2uid(string name)
		{
			Row[] rows = m_session.Select(new int[]{GWObjectDataClass.eProperty.UID}, new Eq((int)PropertyNameTags.ptName, name));
			if (rows.Length == 0)
				throw new LdapException("[$ex_name_not_found|" + name + "]");
			return m_session.RowsToObjects(rows)[0].UID;
		}
	}
}
