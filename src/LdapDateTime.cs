/*
 * Converts Groupware dates to and from LDAP GeneralizedTime in UTC, writing whole seconds and
 * parsing any of the listed forms.
 */
using System;
using System.Globalization;
using Dalvavia.Groupware;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// LDAP GeneralizedTime (UTC) of Groupware dates
	/// </summary>
	public class LdapDateTime
	{
		private static string[] m_formats = new string[] {"yyyyMMddHHmmss'Z'", "yyyyMMddHHmmss.FFFFFFF'Z'", "yyyyMMddHHmm'Z'", "yyyyMMddHH'Z'"};

		public static string ToString(GWSession ses, DateTime dt)
		{
			return dt.ToUniversalTime().ToString(m_formats[0], CultureInfo.InvariantCulture);
		}

		public static DateTime Parse(GWSession ses, string val)
		{
			// Each form matches Z as a literal, so AssumeUniversal marks the result UTC.
			return DateTime.ParseExact(val, m_formats, CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
		}
	}
}
