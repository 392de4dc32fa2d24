// Stands in for the GW LDAP configuration tool's part: creates a settings set from the defaults for a Groupware database.
using System;
using Dalvavia.Groupware;
using Dalvavia.Ldap;

namespace Dalvavia.Ldap.Examples
{
	public class configureExample
	{
		/// <summary>
		/// configure &lt;workdir/&gt; &lt;name&gt; &lt;database.xml&gt;; the working folder holds default-mapp.xml and default-schema/
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("usage: configure <workdir/> <name> <database.xml>");
				return 2;
			}
			string dir = args[0];
			if (!dir.EndsWith("/"))
				dir += "/";		// ldapSettings joins the folder and the file names as they are

			// <name>-base.xml, <name>-slapd.conf, <name>-schema/, <name>-mapp.xml from the defaults
			ldapSettings settings = new ldapSettings(args[1], true, dir);

			settings.BaseSettings.Urls.Clear();
			settings.BaseSettings.Urls.Add("ldap://127.0.0.1:389");
			settings.BaseSettings.Urls.Add("ldaps://127.0.0.1:636");
			settings.BaseSettings.SqlServerName = args[2];
			settings.BaseSettings.SqlAppName = "gw602";
			settings.BaseSettings.GwUserName = "admin";
			settings.BaseSettings.GwUserPassword = "admin";

			GWSession ses = settings.BaseSettings.createTempSession();

			// gw.schema and the "common" mappings from the database's catalogue
			settings.CreateLdapSchemaFromGwDatabase(gwMappingsCollection.CommonMappingName, ses, null);

			// "LDAP mappings" folders with virtual links; mail: global and public contacts (bits 0, 1),
			// not the public folder (bit 2) that holds them again, nor the local user contacts (bit 3);
			// common: system, public and intranet folders
			settings.Mappings.MappingsCollection.recreateMappingConfigRoot(ses, 0x03, 0x07);

			// TLS of the admin configuration, written into slapd.conf for the ldaps url
			settings.SlapdConfig.TLSSettings.ReadSettings(ses, true);

			settings.SaveSettings();

			Console.WriteLine(settings.toCmdLineOptions());
			return 0;
		}
	}
}
