/*
 * Runs end-to-end checks of the LDAP backend over the Groupware library: searches with each scope,
 * filters, attribute selection and size limits, plus modifications, binds, and the settings,
 * schema and mapping files that the configuration classes write. Most tests run commands through
 * the shared fixture of the "work" collection and compare the text it returns, which closes with a
 * "result:" line. A few build requests, settings or mapping objects directly and check them. Tests
 * that change data call CopyDb first and work on what it returns. xUnit runs the tests of one
 * collection one after another, with a single fixture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalvavia.Groupware;
using Dalvavia.Groupware.LdapExt;
using Dalvavia.Ldap;
using Xunit;
using static libLdapNet.Tests.Work;

namespace libLdapNet.Tests
{
	/// <summary>the backend and the configuration library, through the classes as the slapd host and the configure example join them</summary>
	[Collection("work")]
	public class EndToEndTests
	{
		/// <summary>
		/// Fixture that xUnit creates once for the "work" collection and passes to each test
		/// instance through the constructor.
		/// </summary>
		private Work w;
		public EndToEndTests(Work work) { w = work; }

		[Fact]
		public void SubtreeFromSuffixGivesFoldersContactsAndListWithExpandedMail()
		{
			// Subtree search from S with a filter that every entry passes, so this output must
			// hold folders, contacts and the distribution list.
			string s = w.Slapd("search", S, "sub", "(objectClass=*)");
			foreach (string dn in new string[] { G, "ou=Public contacts," + S, Jan, "cn=Eva Mala,ou=Public contacts," + S })
				Assert.Contains(dn, Dns(s));
			string team = Entry(s, "cn=Team," + G);
			// Entry text carries no trailing newline, so one is appended to let the last mail line
			// match a pattern ending in "\n".
			foreach (string m in new string[] { "jan.novak", "office", "karel.dvorak", "petra.svobodova" })
				Assert.Contains("mail: " + m + "@example.com\n", team + "\n");
			Assert.EndsWith("result: 0 SUCCESS\n", s);
		}

		[Fact]
		public void OneLevelGivesTheChildrenAndBaseTheEntry()
		{
			// Assert.Equal compares in order, so the three child DNs must come back in exactly
			// this sequence, and no grandchildren may appear.
			Assert.Equal(new string[] { "ou=Global contacts," + S, "ou=Groupware system," + S, "ou=Public contacts," + S },
				Dns(w.Slapd("search", S, "one", "(objectClass=*)")));
			Assert.Equal(new string[] { Jan }, Dns(w.Slapd("search", Jan, "base", "(objectClass=*)")));
		}

		/// <summary>
		/// Each row pairs a filter with the cn values of a one-level search, joined by commas in
		/// result order; e.g. (cn=*vo*) picks Dvorak and Svobodova but not Novak, whose letters run
		/// o-v.
		/// </summary>
		[Theory]
		[InlineData("(sn=novak)", "Jan Novak")]
		[InlineData("(cn=*vo*)", "Karel Dvorak,Petra Svobodova")]
		[InlineData("(sn>=S)", "Petra Svobodova")]
		[InlineData("(sn<=E)", "Karel Dvorak")]
		[InlineData("(telephoneNumber=*)", "Jan Novak,Karel Dvorak,Petra Svobodova")]
		[InlineData("(givenName~=ARE)", "Karel Dvorak")]
		[InlineData("(&(objectClass=person)(!(|(sn=Novak)(sn=Dvorak))))", "Petra Svobodova")]
		public void SearchFilterSelectsTheEntries(string filter, string names)
		{
			string[] dns = Dns(w.Slapd("search", G, "one", filter));
			// Takes the value of the first RDN from each DN, e.g. "cn=Jan Novak,..." has its comma
			// at 12, so Substring(3, 9) gives "Jan Novak"; each DN must start with a
			// three-character prefix such as "cn=".
			Assert.Equal(names, string.Join(",", dns.Select(d => d.Substring(3, d.IndexOf(',') - 3))));
		}

		[Fact]
		public void ExtensibleMatchIsDecidedByTheEntryTest()
		{
			string eva = "cn=Eva Mala,ou=Public contacts," + S;
			string[] all = Dns(w.Slapd("search", S, "sub", "(objectClass=*)"));
			// No matching rule is named here, so "Mala" matches in the entry's sn.
			Assert.Equal(new string[] { eva }, Dns(w.Slapd("search", S, "sub", "(sn:=Mala)", "cn")));
			// Under caseExactMatch the lowercase "mala" matches nothing, so the output is the
			// result line alone.
			Assert.Equal("result: 0 SUCCESS\n", w.Slapd("search", S, "sub", "(sn:caseExactMatch:=mala)", "cn"));
			string ldif = w.Slapd("search", S, "sub", "(:dn:2.5.13.2:=Global contacts)", "cn");
			// Expected are the DNs from the full subtree search that end with G, kept in that
			// search's order.
			Assert.Equal(all.Where(d => d.EndsWith(G)), Dns(ldif));
			Assert.EndsWith("result: 0 SUCCESS\n", ldif);
		}

		[Fact]
		public void OnlyRequestedAttributesAndNoValuesForAttrsOnly()
		{
			// Asking for "1.1" leaves only the dn line; with -A the mail attribute shows without
			// its value.
			Assert.Equal("dn: " + Jan + "\nmail: jan.novak@example.com", Entry(w.Slapd("search", G, "one", "(sn=Novak)", "mail"), Jan));
			Assert.Equal("dn: " + Jan, Entry(w.Slapd("search", G, "one", "(sn=Novak)", "1.1"), Jan));
			Assert.Equal("dn: " + Jan + "\nmail:", Entry(w.Slapd("search", "-A", G, "one", "(sn=Novak)", "mail"), Jan));
		}

		[Fact]
		public void SizeLimitSuffixEntryAndUnknownDn()
		{
			// A limit of one against several matching entries returns one entry and result 4.
			string z = w.Slapd("search", "-z", "1", S, "sub", "(objectClass=*)");
			Assert.Single(Dns(z));
			Assert.Contains("result: 4 SIZELIMIT_EXCEEDED\n", z);
			// the limit counts entries, not the folders searched for them
			// exactly as many entries as the limit: success
			z = w.Slapd("search", "-z", "1", S, "sub", "(cn=Eva*)");
			Assert.Equal(new string[] { "cn=Eva Mala,ou=Public contacts," + S }, Dns(z));
			Assert.Contains("result: 0 SUCCESS\n", z);
			// The suffix entry itself comes first, with its dc and both objectClass values.
			Assert.StartsWith("dn: " + S + "\ndc: mydomain\nobjectClass: top\nobjectClass: dcObject\n\n", w.Slapd("search", S, "base", "(objectClass=*)"));
			Assert.Contains("result: 32 NO_SUCH_OBJECT\n", w.Slapd("search", "cn=Nobody," + G, "base", "(objectClass=*)"));
		}

		[Fact]
		public void ModifiedMappedAttributesShowNextTimeAndInTheFileReadOnlyAndUnmappedSkipped()
		{
			// o holds the run options with -q followed by the copied database.
			string[] o = w.With("-q", w.CopyDb("mod"));
			foreach (string[] m in new string[][] { new[] { "replace", "telephoneNumber", "+420 999" }, new[] { "add", "givenName", "Honza" },
				new[] { "delete", "mail" }, new[] { "replace", "objectClass", "foo" }, new[] { "replace", "description", "foo" } })
				Assert.Equal("result: 0 SUCCESS\n", w.SlapdWith(o, new[] { "modify", Jan }.Concat(m).ToArray()));
			Assert.Contains("telephoneNumber: +420 999\n", w.SlapdWith(o, "search", Jan, "base", "(objectClass=*)"));
			// The value after -q in o is handed to CopyDb for a second run, so this entry is read
			// from the database that the modifications changed.
			string e = Entry(w.SlapdWith(w.With("-q", w.CopyDb("mod2", o[Array.IndexOf(o, "-q") + 1])), "search", Jan, "base", "(objectClass=*)"), Jan);
			Assert.Contains("telephoneNumber: +420 999", e);
			Assert.Contains("givenName: Honza", e);
			Assert.DoesNotContain("mail:", e);
			// objectClass keeps person although it was replaced with "foo" above.
			Assert.Contains("objectClass: person", e);
			Assert.DoesNotContain("foo", e);
		}

		/// <summary>
		/// Only jnovak with the right password succeeds; guest is refused even with its own
		/// password.
		/// </summary>
		[Theory]
		[InlineData("jnovak", "secret", "result: 0 SUCCESS")]
		[InlineData("jnovak", "bad", "result: 49 INVALID_CREDENTIALS")]
		[InlineData("guest", "guest", "result: 49 INVALID_CREDENTIALS")]
		public void BindAcceptsOnlyLdapUsersGroupMembers(string name, string pwd, string res)
		{
			string s = w.Slapd("bind", name, pwd, "search", Jan, "base", "(objectClass=*)");
			// On success the output opens with the entry's dn line, on failure with the error
			// result itself.
			Assert.StartsWith(res.StartsWith("result: 0") ? "dn: " : res, s);
			Assert.Contains(res + "\n", s);
		}

		[Fact]
		public void UnboundUsesTheGOIdentityWithoutGroupCheck()
		{
			string[] guest = w.With("-g", "guest");
			// guest is set after -o as well as after -g; a search without bind must then still
			// succeed.
			guest[Array.IndexOf(guest, "-o") + 1] = "guest";
			Assert.EndsWith("result: 0 SUCCESS\n", w.SlapdWith(guest, "search", Jan, "base", "(objectClass=*)"));
			// A bad value after -o yields no entries.
			Assert.DoesNotContain("dn: ", w.SlapdWith(w.With("-o", "bad"), "search", Jan, "base", "(objectClass=*)"));
		}

		/// <summary>
		/// Connection that keeps each result in R instead of sending it, so the test can count
		/// them.
		/// </summary>
		private class Rec : ldapConnection
		{
			public List<ldapResult> R = new List<ldapResult>();
			public override void sendResult(ldapResult res) { R.Add(res); }
		}

		[Fact]
		public void AbandonedSearchSendsOnlyItsDoneResult()
		{
			Rec c = new Rec();
			ldapSearchRequest q = new ldapSearchRequest();
			q.Conn = c;
			q.Op = new ldapOperation();
			// Abandon is set before processing starts, so the search may send only its final done
			// result.
			q.Op.Abandon = true;
			q.Backend = new ldapBackend();
			q.Backend.Suffix = S;
			q.Backend.Cfg = w.Config;
			q.Base = S;
			q.Scope = ldapSearchRequest.eScope.LDAP_SCOPE_SUBTREE;
			new gwLdapSearchRequest(q).processRequest();
			// Assert.Single fails if any entry result was sent before the done one.
			ldapSearchResult d = Assert.IsType<ldapSearchResult>(Assert.Single(c.R));
			Assert.Equal(ldapResult.eResType.LDAP_SUCCESS, d.ResCode);
		}

		[Fact]
		public void SettingsCreatedFromTheDefaults()
		{
			// true creates the settings, writing the prefixed files into w.Dir from the defaults.
			new ldapSettings("fresh", true, w.Dir);
			string conf = File.ReadAllText(w.Dir + "fresh-slapd.conf");
			foreach (string l in new string[] { "include\t\"fresh-schema/core.schema\"\n", "database gw602\n", "suffix \"dc=mydomain,dc=com\"\n", "mapfile \"fresh-mapp.xml\"\n" })
				Assert.Contains(l, conf);
			Assert.True(File.Exists(w.Dir + "fresh-schema/inetorgperson.schema"));
			Assert.Contains("<Url>ldap://</Url>", File.ReadAllText(w.Dir + "fresh-base.xml"));
			// The default mapping file must hold these three mappings in this order.
			Assert.Equal(new string[] { "mail", "common", "common-ad" },
				gwLdapConfig.readConfig(w.Dir + "fresh-mapp.xml").MappingsCollection.Cast<gwMappings>().Select(m => m.Name));
		}

		[Fact]
		public void SettingsOpenedAgainSavedAndSavedAs()
		{
			new ldapSettings("again", true, w.Dir);
			// false opens the settings that the line above created.
			ldapSettings s = new ldapSettings("again", false, w.Dir);
			s.BaseSettings.Urls.Add("ldap://other:389");
			s.BaseSettings.LdapDebugLevel = ldapDebugLevel.LDAP_DEBUG_STATS;
			s.SaveSettings();
			Assert.Contains("ldap://other:389", File.ReadAllText(w.Dir + "again-base.xml"));
			s.SaveSettingsAs("my copy");
			Assert.Contains("ldap://other:389", File.ReadAllText(w.Dir + "my copy-base.xml"));
			// SaveSettingsAs copies the mapping file as well, under the new name.
			Assert.NotNull(gwLdapConfig.readConfig(w.Dir + "my copy-mapp.xml").MappingsCollection.DefaultMappings);
			ldapSettings c = new ldapSettings("my copy", false, w.Dir);
			// The map file is referred to by its bare name, not by a path.
			Assert.Equal("my copy-mapp.xml", c.SlapdConfig.GW602BackendDB.MapFile);
			Assert.Equal(ldapDebugLevel.LDAP_DEBUG_STATS, c.BaseSettings.LdapDebugLevel);
			// back to the defaults: one gw602 database with the default suffix
			c.SlapdConfig.GW602BackendDB.Suffix = "o=Other";
			// resetToDefault must drop the changed suffix and leave one database with the default
			// suffix.
			c.SlapdConfig.resetToDefault(c);
			Assert.Equal("dc=mydomain,dc=com", Assert.Single(c.SlapdConfig.BackendsDBs.Cast<ldapBackendDB>()).Suffix);
		}

		[Fact]
		public void SchemaAndCommonMappingsGeneratedFromTheDatabase()
		{
			string schema = File.ReadAllText(w.Dir + "demo-schema/gw.schema");
			Assert.Contains("NAME 'PR-SURNAME'\n\t DESC 'Surname'\n\t SUP gwTypeString\n", schema);
			// A GW_TYPE_ASCIIZ property gets the same string supertype as the properties in
			// gw.schema.
			Assert.Contains("SUP gwTypeString\n", new ldapCfgAttributeType(new PropertyInfo("PR_NOTE", 99, PropertyType.GW_TYPE_ASCIIZ)).ToString());
			Assert.Contains("NAME 'GW'\n\tDESC 'GW'\n\tSUP 'top'\n\tSTRUCTURAL\n\tMUST ( PR-UID $ \n\t\tPR-NAME $ PR-CLASS )", schema);
			Assert.Contains("NAME 'GW-CONTACT'\n\tDESC 'GW.CONTACT'\n\tSUP 'GW'\n\tSTRUCTURAL\n\tMAY ( PR-SURNAME $ ", schema);
			gwClassMapped c = w.Config.MappingsCollection.getMappingsByName("common").Classes.findClassByName("GW.CONTACT");
			Assert.Equal("GW-CONTACTView", c.ViewName);
			// GW.CONTACT entries are named by two RDN attributes, PR-NAME then PR-TAG.
			Assert.Equal(new object[] { "PR-NAME", "PR-TAG" }, c.RDNs.Cast<object>());
			Assert.NotNull(c.getMappedAttribute("PR-NAME"));
			ldapAttributeValue v = (ldapAttributeValue)c.getMappedAttribute("PR-EMAILS").AttributeVals[0];
			// PR-EMAILS maps to a multi-valued format over the PR_EMAILS property.
			Assert.Equal(ldapAttributeValue.valFormat.vfMulti, v.ValFormat);
			Assert.Equal("PR_EMAILS", ((gwAttribute)v.GwAttrsObjs[0]).PropertyName);
		}

		[Fact]
		public void MappingFoldersWithLinksRecreatedNotDuplicated()
		{
			GWSession ses = w.Ses(w.CopyDb("links"));
			gwLdapConfig cfg = gwLdapConfig.readConfig(w.Dir + "demo-mapp.xml");
			cfg.MappingsCollection.recreateMappingConfigRoot(ses, 0x03, 0x07);
			// Objects under the configs folder named "LDAP mappings"; recreating must leave
			// exactly one.
			GWObjectBase[] roots = ses.RowsToObjects(ses.Select(new int[] { GWObjectDataClass.eProperty.UID }, new And(new Eq(GWObjectDataClass.eProperty.PrimeParent, ses.SystemUIDs.ConfigsFolderUID), new Eq((int)PropertyNameTags.ptName, "LDAP mappings"))));
			Assert.Single(roots);
			// Link objects counted over the whole database, so duplicates left by an earlier
			// creation would raise the count.
			Assert.Equal(9, ses.Select(new int[] { GWObjectDataClass.eProperty.UID }, new Eq(GWObjectDataClass.eProperty.DataClass, (AnsiStringType)"GW.LDAPLINK")).Length);
			foreach (gwMappings m in cfg.MappingsCollection)
			{
				GWFolder f = new GWFolder(ses, m.getBaseUid());
				Assert.Equal(m.Name, f.Name);
				Assert.Equal(roots[0].UID, f.ParentFolder);
			}
			// RelativeLinkTarget values of the default mappings' links, sorted by their enum order
			// for comparison.
			IEnumerable<RelSystemUID> links = ses.RowsToObjects(ses.Select(new int[] { GWObjectDataClass.eProperty.UID }, new Eq(GWObjectDataClass.eProperty.PrimeParent, cfg.MappingsCollection.DefaultMappings.getBaseUid())))
				.Cast<GWLdapVirtualLink>().Select(l => l.RelativeLinkTarget).OrderBy(r => r);
			Assert.Equal(new RelSystemUID[] { RelSystemUID.ruidGlobalContacts, RelSystemUID.ruidPublicContacts, RelSystemUID.ruidGroupwareSystem }, links);
		}

		[Fact]
		public void TlsSettingsWrittenIntoSlapdConfOnlyForLdapsUrl()
		{
			ldapSettings s = new ldapSettings("tls", true, w.Dir);
			s.SlapdConfig.TLSSettings.ReadSettings(w.Ses(), true);
			s.SaveSettings();
			// Without an ldaps URL no TLS line is written, even after the TLS settings were read.
			Assert.DoesNotContain("TLS", File.ReadAllText(w.Dir + "tls-slapd.conf"));
			s.BaseSettings.Urls.Add("ldaps://127.0.0.1:636");
			s.SaveSettings();
			// Adding an ldaps URL makes the next save write the whole TLS block in this order.
			Assert.Contains("#Ldap over SSL\nTLSCACertificateFile \t\"C:/certs/ca.pem\"\nTLSCertificateFile \t\"C:/certs/server.pem\"\n"
				+ "TLSCertificateKeyFile \t\"C:/certs/server.key\"\nTLSCACertificatePath \t\"C:/certs/ca\"\nTLSVerifyClient \ttry\n"
				+ "TLSCipherSuite \t:+SSLv3:DES-CBC3-SHA:RC4-MD5\n", File.ReadAllText(w.Dir + "tls-slapd.conf"));
		}

		[Fact]
		public void CmdArgsGiveTheOptionsThatToCmdLineOptionsPrints()
		{
			ldapSettings s = new ldapSettings("cmd", true, w.Dir);
			ldapBaseSettings b = s.BaseSettings;
			b.Urls.Add("ldaps://h:636");
			b.SqlServerName = w.Db;
			b.SqlAppName = "gw602";
			b.SqlUserName = "sa";
			b.SqlUserPassword = "pw";
			b.GwUserName = "admin";
			b.GwUserPassword = "admin";
			b.ControlPort = 9009;
			ArrayList a = new ArrayList();
			s.addCmdArgs(a);
			b.addCmdArgs(a);
			// Turns a flat list of option/value pairs into sorted "opt=value" words; e.g. ["-p",
			// 9009, "-a", "gw602"] gives "-a=gw602 -p=9009", so the argument order doesn't matter.
			Func<IList, string> pairs = l => string.Join(" ", Enumerable.Range(0, l.Count / 2).Select(i => l[2 * i] + "=" + l[2 * i + 1]).OrderBy(p => p));
			string opts = "-a=gw602 -d=0 -e=sa -f=cmd-slapd.conf -g=admin -h=ldap:// ldaps://h:636 -o=admin -p=9009 -q=" + w.Db + " -w=pw";
			Assert.Equal(opts, pairs(a));
			// The command line printed by toCmdLineOptions, split on spaces, must give the same
			// options as the argument list.
			Assert.Equal(opts, pairs(new StringTokenizer(" ").Tokenize(s.toCmdLineOptions())));
		}

		[Fact]
		public void TimeSpanTracedAtGwSdkTraceLevelOnly()
		{
			TextWriter err = Console.Error;
			StringWriter sw = new StringWriter();
			cp a = new cp(), b = new cp();
			// b is made 1500 ms after a, the number the first expected line carries.
			b.m_cp = a.m_cp.AddMilliseconds(1500);
			try
			{
				Console.SetError(sw);
				ldapDebug.Level = ldapDebugLevel.LDAP_DEBUG_TRACE | ldapDebugLevel.loadCfg;
				new ts(a, b);
				ldapDebug.Level = ldapDebugLevel.gw_sdk_trace;
				new ts(a, b);
				new ts(new cp());
			}
			finally
			{
				// Restores the error stream and debug level even when an assertion or construction
				// throws, so later tests aren't silenced.
				Console.SetError(err);
				ldapDebug.Level = ldapDebugLevel.LDAP_DEBUG_DEFAULT;
			}
			string[] lines = sw.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
			// Three constructions but two lines, the first with 1500 from the spaced pair, so the
			// first construction, under the LDAP trace level, must print nothing.
			Assert.Equal(2, lines.Length);
			Assert.Equal("[$gw_time_span|1500]", lines[0]);
			Assert.StartsWith("[$gw_time_span|", lines[1]);
		}

		[Fact]
		public void RdnFilterIsTheAndOfTheRdnAttributesFilters()
		{
			rdnAttributeList l = new rdnAttributeList();
			foreach (BooleanExpression e in new BooleanExpression[] { new Eq(2, "Jan Novak"), new Yes(), new Eq(40, "Novak") })
			{
				rdnAttribute r = new rdnAttribute(null);
				r.rdnFilter = e;
				l.Add(r);
			}
			// Only the two Eq filters show in the And; the middle one adds nothing to the text.
			Assert.Equal("([2] = 'Jan Novak' AND [40] = 'Novak')", l.rdnFilter.ToString());
		}

		[Fact]
		public void GwClassCreatesANewObjectOfItsClass()
		{
			// A fresh object of the class must be marked new and carry the class name.
			GWObject o = new gwClass("GW.CONTACT").Create(w.Ses());
			Assert.True(o.IsNewObject);
			Assert.Equal("GW.CONTACT", o.ClassName);
		}
	}
}
