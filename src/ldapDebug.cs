using System;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Debug levels (slapd's -d bits).
	/// </summary>
	[Flags]
	public enum ldapDebugLevel
	{
		LDAP_DEBUG_DEFAULT	= 0,
		LDAP_DEBUG_TRACE	= 0x1,
		LDAP_DEBUG_BER		= 0x10,
		LDAP_DEBUG_STATS	= 0x100,
		LDAP_DEBUG_PARSE	= 0x800,
		LDAP_DEBUG_ERR		= 0x4000,
		gw_sdk_trace		= 0x10000,
		loadCfg				= 0x20000,
		LDAP_DEBUG_ANY		= -1,
	}

	/// <summary>
	/// Debug output to standard error, filtered by the level set with -d.
	/// </summary>
	public static class ldapDebug
	{
		private static ldapDebugLevel m_level = ldapDebugLevel.LDAP_DEBUG_DEFAULT;

		/// <summary>
		/// Levels that are printed (set from slapd's -d).
		/// </summary>
		public static ldapDebugLevel Level
		{
			get { return m_level; }
			set { m_level = value; }
		}

		private static bool isOn(ldapDebugLevel level)
		{
			return (level & m_level) != 0;
		}

		/// <summary>
		/// Prints a message (one line) when its level is on.
		/// </summary>
		public static void Write(ldapDebugLevel level, string message)
		{
			if (isOn(level))
				Console.Error.WriteLine(message);
		}

		/// <summary>
		/// Prints a formatted message (one line) when its level is on.
		/// </summary>
		public static void Write(ldapDebugLevel level, string format, params object[] args)
		{
			if (isOn(level))
				Console.Error.WriteLine(format, args);
		}

		/// <summary>
		/// Prints a message line when its level is on.
		/// </summary>
		public static void WriteLine(ldapDebugLevel level, string message)
		{
			if (isOn(level))
				Console.Error.WriteLine(message);
		}
	}
}
