using System;
using System.Collections;
using System.IO;
using System.Linq;
using Dalvavia.Groupware;
using Dalvavia.Ldap;
using Dalvavia.Ldap.Examples;
using Dalvavia.Ldap.Slapd;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace libLdapNet.Tests
{
	/// <summary>
	/// working folder made once as the README shows: the defaults, a copy of the sample database, the set "demo" by the configure example
	/// </summary>
	public class Work : IDisposable
	{
		/// <summary>
		/// the suffix, the Global contacts folder under it, and one contact in that folder
		/// </summary>
		public const string S = "dc=mydomain,dc=com", G = "ou=Global contacts," + S, Jan = "cn=Jan Novak," + G;
		public readonly string Repo, Dir, Db;
		public readonly string[] Opts;
		private gwLdapConfig m_cfg;

		public Work()
		{
			Repo = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(Repo, "libLdapNet.sln")))
				Repo = Path.GetDirectoryName(Repo.TrimEnd('/'));
			Repo += "/";
			// a new folder each run, so leftovers from an earlier run never mix in
			Dir = Path.Combine(Path.GetTempPath(), "ldaptests-" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(Dir + "default-schema");
			File.Copy(Repo + "conf/default-mapp.xml", Dir + "default-mapp.xml");
			foreach (string f in Directory.GetFiles(Repo + "conf/default-schema"))
				File.Copy(f, Dir + "default-schema/" + Path.GetFileName(f));
			Db = Dir + "gw.xml";
			File.Copy(Repo + "stubs/Groupware/sample-gw.xml", Db);
			// slapd.conf's paths are relative: the host and the settings run in the working folder
			Environment.CurrentDirectory = Dir;
			TextWriter o = Console.Out;
			StringWriter sw = new StringWriter();
			Console.SetOut(sw);
			// the configure example prints the slapd options on standard output; they become Opts,
			// and the console is restored even on failure
			try { Assert.Equal(0, configureExample.Main(new string[] { Dir, "demo", Db })); }
			finally { Console.SetOut(o); }
			Opts = new StringTokenizer(" ").Tokenize(sw.ToString().Trim());
		}

		public void Dispose()
		{
			// step out of the folder before removing it
			Environment.CurrentDirectory = Repo;
			Directory.Delete(Dir, true);
		}

		/// <summary>the printed options with one option's value replaced</summary>
		public string[] With(string opt, string val)
		{
			string[] o = (string[])Opts.Clone();
			// the option must be present: otherwise IndexOf gives -1 and element 0 is overwritten
			o[Array.IndexOf(o, opt) + 1] = val;
			return o;
		}

		/// <summary>runs the slapd stand-in in-process with the options and one request; its LDIF</summary>
		public string Slapd(params string[] req) { return SlapdWith(Opts, req); }
		public string SlapdWith(string[] opts, params string[] req)
		{
			StringWriter sw = new StringWriter();
			slapdHost.run(opts.Concat(req).ToArray(), sw);
			return sw.ToString();
		}

		public string CopyDb(string name, string from = null)
		{
			string p = Dir + name + ".xml";
			// overwriting lets a name be reused
			File.Copy(from ?? Db, p, true);
			return p;
		}

		public GWSession Ses(string db = null) { return new GWSession(db ?? Db, "gw602", "admin", "admin"); }

		/// <summary>the mapping file loaded and initialised as the host does</summary>
		public gwLdapConfig Config
		{
			get
			{
				// built once per fixture, with a session for each mapping
				if (m_cfg != null)
					return m_cfg;
				m_cfg = gwLdapConfig.readConfig(Dir + "demo-mapp.xml");
				m_cfg.MappingsCollection.setSettings(ldapConfigItem.eSettings.SqlServer, Db);
				m_cfg.MappingsCollection.setSettings(ldapConfigItem.eSettings.SqlApplication, "gw602");
				m_cfg.MappingsCollection.setSettings(ldapConfigItem.eSettings.UserName, "admin");
				m_cfg.MappingsCollection.setSettings(ldapConfigItem.eSettings.UserPwd, "admin");
				foreach (gwMappings m in m_cfg.MappingsCollection)
					m.initMappings(m.createSession("admin", "admin", false), m_cfg);
				return m_cfg;
			}
		}

		/// <summary>the DNs of the entries, sorted</summary>
		public static string[] Dns(string ldif)
		{
			// ordinal order, so the order does not depend on the culture
			return ldif.Split('\n').Where(l => l.StartsWith("dn: ")).Select(l => l.Substring(4)).OrderBy(d => d, StringComparer.Ordinal).ToArray();
		}

		/// <summary>the lines of one entry</summary>
		public static string Entry(string ldif, string dn)
		{
			int i = ldif.IndexOf("dn: " + dn + "\n");
			Assert.True(i >= 0, dn + " missing in " + ldif);
			// the entry must be followed by a blank line, or Substring throws; the returned text
			// has no trailing newline
			int e = ldif.IndexOf("\n\n", i);
			return ldif.Substring(i, e - i);
		}

		/// <summary>a value as text, items joined by |</summary>
		public static string Text(object o)
		{
			// strings are checked first, since a string is also IEnumerable and would otherwise
			// come apart into characters
			if (o == null || o is string)
				return (string)o;
			if (o is DateTime)
				return ((DateTime)o).ToUniversalTime().ToString("o");
			if (o is IEnumerable)
				return string.Join("|", ((IEnumerable)o).Cast<object>().Select(Text));
			// invariant culture, so numbers read the same on every machine
			return Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	[CollectionDefinition("work")]
	public class WorkCollection : ICollectionFixture<Work>
	{
	}
}
