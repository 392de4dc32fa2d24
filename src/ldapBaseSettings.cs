/*
 * Holds the start-up settings for the LDAP server process. The URLs, debug level and control port
 * are serialized to XML, while the SQL and gateway names and passwords are XmlIgnore and live only
 * in memory. The values become either one command-line string (toCmdLineOptions) or separate items
 * in an argument list (addCmdArgs), and they also open a Groupware session. checkSettings runs
 * first in each of these paths: it rejects a null server or application name and turns the other
 * null strings into "", which the later != "" tests rely on.
 */
using System;
using System.Xml.Serialization;

namespace Dalvavia.Ldap
{
	#region ldap assignments

	/// <summary>
	/// Klass for storing ldap base program starting settings
	/// </summary>
	[XmlRoot("ldapBaseSettings", Namespace="http://www.dalvavia.cz", IsNullable = false)]
	public class ldapBaseSettings
	{
		#region constructors
		/// <summary>
		/// Starts with an empty URL list so that Urls is never null, even after deserialization;
		/// XmlSerializer needs this public parameterless constructor.
		/// </summary>
		public ldapBaseSettings()
		{
			Urls = new System.Collections.ArrayList(1);
		}
	
		public void resetToDefault()
		{
			Urls = new System.Collections.ArrayList(1);
			Urls.Add("ldap://");
			LdapDebugLevel = ldapDebugLevel.LDAP_DEBUG_DEFAULT;
		}
	#endregion

		#region Accesors
		/// <summary>
		/// Get information about SSL urls in actual settings 
		/// </summary>
		/// <returns>true if it has at least one SSL url</returns>
        public bool HasSSLURL()
		{
			foreach (string url in Urls)
				if (url.ToLower().StartsWith("ldaps"))
					return true;
			return false;
		}

		/// <summary>
		/// Written as a Urls element that holds one Url element per string.
		/// </summary>
		[XmlArray("Urls")]
		[XmlArrayItem("Url", typeof(string))]
		public System.Collections.ArrayList Urls;

		[XmlIgnore]
		public string SqlServerName;
		[XmlIgnore]
		public string SqlAppName;
		[XmlIgnore]
		public string SqlUserName;
		[XmlIgnore]
		public string SqlUserPassword;
		private string mSqlUserPassword;

		[XmlIgnore]
		public string GwUserName;
		[XmlIgnore]
		public string GwUserPassword;

		/// <summary>
		/// Stored as an XML attribute on the root element.
		/// </summary>
		[XmlAttribute()]
		public int ControlPort;

		#region cmd args
		/// <summary>
		/// Builds one option pair and quotes a value that contains a space: ("My Server", 'q')
		/// gives -q "My Server", while null or "" gives "", so the option drops out.
		/// </summary>
		public static string GetPropertyArgument(string property, char argument)
		{
			if (property == null || property == "")
				return "";
			if (property.IndexOf(' ') != -1)
				property = "\"" + property + "\"";
			return "-" + argument + " " + property;
		}

		/// <summary>
		/// Eight values are passed, but the format uses only indices 0 to 4 and 6. The result is
		/// therefore debug level, URL count, server, application, SQL user and gateway user, with
		/// neither password.
		/// </summary>
		public override string ToString()
		{
			return
				String.Format("{0}:{1}:{2}:{3}:{4}:{6}",
				LdapDebugLevel, Urls.Count,
				SqlServerName, SqlAppName,
				SqlUserName, SqlUserPassword,
				GwUserName, GwUserPassword
				);
		}

		[XmlIgnore]
		public string SqlServerNameCmdArg {get{return GetPropertyArgument(SqlServerName, 'q');}}
		[XmlIgnore]
		public string SqlAppNameCmdArg {get{return GetPropertyArgument(SqlAppName, 'a');}}
		[XmlIgnore]
		public string SqlUserNameCmdArg {get{return GetPropertyArgument(SqlUserName, 'e');}}
		[XmlIgnore]
		public string SqlUserPasswordCmdArg {get{return GetPropertyArgument(SqlUserPassword, 'w');}}
		[XmlIgnore]
		public string GwUserNameCmdArg {get{return GetPropertyArgument(GwUserName, 'g');}}
		[XmlIgnore]
		public string GwUserPasswordCmdArg {get{return GetPropertyArgument(GwUserPassword, 'o');}}
		/// <summary>
		/// An int is never null, so a zero port still yields "-p 0"; toCmdLineOptions leaves this
		/// property out when the port is 0.
		/// </summary>
		[XmlIgnore]
		public string ControlPortCmdArg {get{return GetPropertyArgument(ControlPort.ToString(), 'p');}}
		#endregion

		#endregion 
	
		private void checkSettings()
		{
			if (SqlServerName == null) throw new ArgumentNullException("SqlServerName");
			if (SqlAppName == null) throw new ArgumentNullException("SqlAppName");
			if (SqlUserName == null) SqlUserName = "";
			if (SqlUserPassword == null) SqlUserPassword = "";
			if (GwUserName == null) GwUserName = "";
			if (GwUserPassword == null) GwUserPassword = "";
		}

		#region Create session
		/// <summary>
		/// The session constructor depends on whether an SQL user is set. With SqlUserName "", only
		/// the server, application and gateway credentials are passed; otherwise the SQL user and
		/// password are passed as well.
		/// </summary>
		public Groupware.GWSession createTempSession()
		{
			checkSettings();
			// create session
			if ((SqlUserName == "")
				)
				return new Groupware.GWSession(SqlServerName, SqlAppName, GwUserName, GwUserPassword);
			else
				return new Groupware.GWSession(SqlServerName, SqlUserName, SqlUserPassword, SqlAppName, GwUserName, GwUserPassword);
		}
		#endregion

		/// <summary>
		/// The enum value is serialized through this int as a LdapDebugLevel element; the enum
		/// property below is ignored by XmlSerializer.
		/// </summary>
		[XmlElement("LdapDebugLevel", typeof(int))]
		public int m_ldapDebugLevel;
		[XmlIgnore]
		public ldapDebugLevel LdapDebugLevel	{get{return (ldapDebugLevel)m_ldapDebugLevel;}set{m_ldapDebugLevel = (int)value;}}

		#region command line options
	
		public void addCmdArgs(System.Collections.ArrayList args)
		{
			checkSettings();
			if (Urls.Count > 0)
			{
				args.Add("-h");
				string urls = "";
				// Joins all URLs into one -h value; Count > 0 guarantees at least one trailing
				// space for Substring to remove.
				foreach (string url in Urls)
					urls += url+" ";
				urls = urls.Substring(0, urls.Length-1);
				args.Add(urls);
			}
			args.Add("-d");
			args.Add(((int)LdapDebugLevel).ToString());
			// After checkSettings none of these strings is null, so an empty value just omits its
			// option; each value goes in unquoted as a single list item.
			if (SqlServerName != "") {args.Add("-q"); args.Add(SqlServerName);}
			if (SqlAppName != "") {args.Add("-a"); args.Add(SqlAppName);}
			if (SqlUserName != "") {args.Add("-e"); args.Add(SqlUserName);}
			if (SqlUserPassword != "") {args.Add("-w"); args.Add(SqlUserPassword);}
			if (ControlPort != 0) {args.Add("-p"); args.Add(ControlPort.ToString());}
			if (GwUserName != "") {args.Add("-g"); args.Add(GwUserName);}
			if (GwUserPassword != "") {args.Add("-o"); args.Add(GwUserPassword);}
		}
	
		public string toCmdLineOptions()
		{
			checkSettings();
			string urls = "";
			if (Urls.Count > 0)
			{
				urls = "-h \"";
				foreach (string url in Urls)
					urls += url+" ";
				urls = urls.Substring(0, urls.Length-1)+"\"";
			}

			// Empty parts still get their joining space, so the result can contain runs of spaces;
			// a value is quoted only when it contains a space.
			return
				"-d " + ((int)LdapDebugLevel).ToString() + " " +
				urls + " " +
				SqlServerNameCmdArg + " " +
				SqlAppNameCmdArg + " " +
				SqlUserNameCmdArg + " " +
				SqlUserPasswordCmdArg + " " +
				(ControlPort != 0 ? ControlPortCmdArg + " " : "") +
				GwUserNameCmdArg + " " +
				GwUserPasswordCmdArg;
		}
		#endregion
	}
	#endregion
}
