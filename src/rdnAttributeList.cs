/*
 * Holds rdnAttribute entries and builds one filter by passing all their filters together to
 * helperClass.sAnd.
 */
using Dalvavia.Groupware;
using Dalvavia.Groupware.LdapExt;

namespace Dalvavia.Ldap
{
	public class rdnAttributeList : System.Collections.ArrayList {
		
		private BooleanExpression m_rdnFilter;
		public BooleanExpression rdnFilter {
			get {
				// Computed only while unset and then kept, so entries added later are left out.
				if (m_rdnFilter == null) {
					System.Collections.ArrayList andList = new System.Collections.ArrayList();
					foreach (rdnAttribute rdn in this) {
						andList.Add(rdn.rdnFilter);
					}
					m_rdnFilter = helperClass.sAnd(andList);
				}
				return m_rdnFilter;
			}
		}
	}
}
