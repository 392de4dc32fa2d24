/*
 * Pairs a mapped attribute given at construction with a filter expression that callers set and
 * read.
 */
using Dalvavia.Groupware;
namespace Dalvavia.Ldap
{
	public class rdnAttribute {
		public rdnAttribute(Dalvavia.Ldap.ldapAttributeMapped pMA) {
			m_pMA = pMA;
		}

		private BooleanExpression m_rdnFilter;
		public BooleanExpression rdnFilter {
			get {
				return m_rdnFilter;
			}
			set {
				m_rdnFilter = value;
			}
		}

		private ldapAttributeMapped m_pMA;
	}
}
