namespace Dalvavia.Groupware.LdapExt
{
	/// <summary>
	/// Virtual link in an LDAP mappings folder: stands in the LDAP tree for the system folder it targets.
	/// </summary>
	public class GWLdapVirtualLink: GWObject
	{
		public const string ImplementDataClass = "GW.LDAPLINK";

		private const int m_tagTranslateLevel = 90;
		private const int m_tagRelativeLinkTarget = 91;

		public GWLdapVirtualLink( GWSession ses):
			base( ses)
		{
		}

		public GWLdapVirtualLink( GWSession ses, UID uid):
			base( ses, uid)
		{
		}

		/// <summary>
		/// tree level at which the link is replaced by its target
		/// </summary>
		public int TranslateLevel
		{
			get { return GetProperty( m_tagTranslateLevel).Int; }
			set { PropertyValue val = new PropertyValue(); val.Int = value; SetProperty( m_tagTranslateLevel, val); }
		}

		/// <summary>
		/// target as a system folder of the database
		/// </summary>
		public RelSystemUID RelativeLinkTarget
		{
			get { return (RelSystemUID) GetProperty( m_tagRelativeLinkTarget).Int; }
			set { PropertyValue val = new PropertyValue(); val.Int = (int) value; SetProperty( m_tagRelativeLinkTarget, val); }
		}

		/// <summary>
		/// uid of the target in the session's database
		/// </summary>
		public UID AbsoluteLinkTarget
		{
			get { return Session.SystemUIDs.GetUID( RelativeLinkTarget); }
		}
	}
}
