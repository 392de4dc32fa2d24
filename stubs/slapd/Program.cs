// Stands in for slapd built with the gw602 backend: the host's part, one request from the command line, results as LDIF.
using System;
using System.Collections;
using System.IO;
using System.Text;
using Dalvavia.Ldap;

namespace Dalvavia.Ldap.Slapd
{
	/// <summary>
	/// connection of the host - prints the results it gets as LDIF
	/// </summary>
	public class ldifConnection : ldapConnection
	{
		private TextWriter m_out;
		private ldapResult.eResType m_lastResCode = ldapResult.eResType.LDAP_SUCCESS;

		public ldifConnection(TextWriter output)
		{
			m_out = output;
		}

		/// <summary>
		/// code of the last result sent
		/// </summary>
		public ldapResult.eResType LastResCode	{get{return m_lastResCode;}}

		public override void sendResult(ldapResult res)
		{
			m_lastResCode = res.ResCode;
			if (res is ldapSearchEntryResult)
			{
				writeEntry(((ldapSearchEntryResult)res).Entry, res.Request as ldapSearchRequest);
				return;
			}
			string name = res.ResCode.ToString();
			if (name.StartsWith("LDAP_"))
				name = name.Substring(5);
			m_out.WriteLine("result: " + (int)res.ResCode + " " + name);
			if (res.Message != null && res.Message != "")
				m_out.WriteLine("text: " + res.Message.Replace("\r", " ").Replace("\n", " "));
		}

		/// <summary>
		/// the entry with the requested attributes (values left out for attrs-only), as slapd sends it
		/// </summary>
		private void writeEntry(ldapEntry entry, ldapSearchRequest req)
		{
			writeLine("dn", entry.Dn);
			foreach (ldapAttribute attr in entry.Attributes)
			{
				if (req != null && !isRequested(attr.Name, req.AttributeNames))
					continue;
				if (attr.Values.Count == 0 || (req != null && req.AttrsOnly))
				{
					m_out.WriteLine(attr.Name + ":");
					continue;
				}
				foreach (object val in attr.Values)
					writeLine(attr.Name, val);
			}
			m_out.WriteLine();
		}

		/// <summary>
		/// all attributes when none are named or "*" is; "1.1" alone names none; a type names its subtypes too
		/// </summary>
		public static bool isRequested(string name, ldapAttributeNames names)
		{
			if (names == null || names.Count == 0)
				return true;
			foreach (ldapAttributeName an in names)
			{
				// Here "*" and an empty or missing list let every attribute of the entry through,
				// while in LDAP (RFC 4511) they name the user attributes only and operational
				// attributes must be asked for by name or by "+".
				if (an.Name == "*" || String.Compare(an.Name, name, true) == 0
					|| (an.Name.IndexOf(';') == -1 && name.StartsWith(an.Name + ";", StringComparison.OrdinalIgnoreCase)))
					return true;
			}
			return false;
		}

		/// <summary>
		/// one "name: value" line, base64 ("name:: ") when the value isn't a SAFE-STRING of RFC 2849
		/// </summary>
		private void writeLine(string name, object val)
		{
			byte[] bytes = val as byte[];
			string str = bytes == null ? (val == null ? "" : val.ToString()) : null;
			if (bytes == null && isSafe(str))
				m_out.WriteLine(name + ": " + str);
			else
				m_out.WriteLine(name + ":: " + Convert.ToBase64String(bytes != null ? bytes : Encoding.UTF8.GetBytes(str)));
		}

		public static bool isSafe(string str)
		{
			if (str.Length == 0)
				return true;
			if (str[0] == ' ' || str[0] == ':' || str[0] == '<' || str[str.Length - 1] == ' ')
				return false;
			foreach (char c in str)
			{
				if (c == '\0' || c == '\n' || c == '\r' || c > 127)
					return false;
			}
			return true;
		}
	}

	/// <summary>
	/// the host: slapd's command line, the gw602 backend, one request
	/// </summary>
	public class slapdHost
	{
		public static int Main(string[] args)
		{
			return run(args, Console.Out);
		}

		private static int usage(string msg)
		{
			Console.Error.WriteLine("slapd: " + msg);
			Console.Error.WriteLine("usage: slapd -f <conf> [-h urls] [-d level] -q <db> -a <app> [-e dbuser -w dbpwd] [-g user -o pwd] [-p port]");
			Console.Error.WriteLine("         [bind <name> <password>] search [-z n] [-A] <base> <base|one|sub> <filter> [attr ...]");
			Console.Error.WriteLine("         [bind <name> <password>] modify <dn> <replace|add|delete> <attr> [value ...]");
			return 2;
		}

		public static int run(string[] args, TextWriter output)
		{
			string confFile = null;
			string userName = "";
			string userPwd = "";
			Hashtable settings = new Hashtable();
			ldapDebug.Level = ldapDebugLevel.LDAP_DEBUG_DEFAULT;		// no -d: no trace
			int i = 0;
			// slapd's options, each with a value
			for (; i < args.Length && args[i].Length == 2 && args[i][0] == '-'; i += 2)
			{
				if (i + 1 >= args.Length)
					return usage("missing value of " + args[i]);
				string val = args[i + 1];
				switch (args[i][1])
				{
					case 'f': confFile = val; break;
					case 'h': case 'p': break;		// no port is served
					case 'd':
						int level;
						if (!Int32.TryParse(val, out level))
							return usage("bad debug level " + val);
						ldapDebug.Level = (ldapDebugLevel)level;
						break;
					case 'q': settings[ldapConfigItem.eSettings.SqlServer] = val; break;
					case 'a': settings[ldapConfigItem.eSettings.SqlApplication] = val; break;
					case 'e': settings[ldapConfigItem.eSettings.DbUserName] = val; break;
					case 'w': settings[ldapConfigItem.eSettings.DbUserPwd] = val; break;
					case 'g': settings[ldapConfigItem.eSettings.UserName] = userName = val; break;
					case 'o': settings[ldapConfigItem.eSettings.UserPwd] = userPwd = val; break;
					default: return usage("unknown option " + args[i]);
				}
			}
			if (confFile == null)
				return usage("missing -f <conf>");

			// open the backend
			string suffix;
			gwLdapConfig cfg;
			try
			{
				slapdConfig slapdCfg = new slapdConfig(null);
				slapdCfg.readConfig(confFile);
				slapdCfg.TestGW602BackendDB();
				suffix = slapdCfg.GW602BackendDB.Suffix;
				cfg = gwLdapConfig.readConfig(slapdCfg.GW602BackendDB.MapFile);
				foreach (DictionaryEntry de in settings)
					cfg.MappingsCollection.setSettings((ldapConfigItem.eSettings)de.Key, (string)de.Value);
				foreach (gwMappings m in cfg.MappingsCollection)
					m.initMappings(m.createSession(userName, userPwd, false), cfg);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("slapd: backend gw602 can't be opened: " + fullMessage(ex));
				return 1;
			}

			ldifConnection conn = new ldifConnection(output);
			ldapOperation op = new ldapOperation();
			ldapBackend backend = new ldapBackend();
			backend.Suffix = suffix;
			backend.Cfg = cfg;

			try
			{
				if (i < args.Length && args[i] == "bind")
				{
					if (i + 2 >= args.Length)
						return usage("bind needs <name> <password>");
					if (args[i + 1] != "")
					{
						conn.BindName = args[i + 1];
						conn.BindPassword = args[i + 2];
					}
					i += 3;
					if (!bind(conn, op, backend))
						return 1;
					if (i == args.Length)
					{
						new ldapResult(newSearch(conn, op, backend)).sendResult();
						return 0;
					}
				}
				if (i >= args.Length)
					return usage("missing search or modify");
				if (args[i] == "search")
				{
					ldapSearchRequest req = newSearch(conn, op, backend);
					for (i++; i < args.Length && (args[i] == "-z" || args[i] == "-A"); i++)
					{
						if (args[i] == "-A")
							req.AttrsOnly = true;
						else if (++i < args.Length)
							req.Slimit = Int32.Parse(args[i]);
					}
					if (i + 3 > args.Length)
						return usage("search needs <base> <scope> <filter>");
					req.Base = args[i];
					req.Dn = args[i];
					switch (args[i + 1])
					{
						case "base": req.Scope = ldapSearchRequest.eScope.LDAP_SCOPE_BASE; break;
						case "one": req.Scope = ldapSearchRequest.eScope.LDAP_SCOPE_ONELEVEL; break;
						case "sub": req.Scope = ldapSearchRequest.eScope.LDAP_SCOPE_SUBTREE; break;
						default: return usage("unknown scope " + args[i + 1]);
					}
					req.LdapFilterStr = args[i + 2];
					if (i + 3 < args.Length)
					{
						req.AttributeNames = new ldapAttributeNames();
						for (i += 3; i < args.Length; i++)
							req.AttributeNames.Add(new ldapAttributeName(args[i]));
					}
					new gwLdapSearchRequest(req).processRequest();
				}
				else if (args[i] == "modify")
				{
					if (i + 4 > args.Length)
						return usage("modify needs <dn> <op> <attr>");
					ldapModifyRequest req = new ldapModifyRequest();
					req.Conn = conn;
					req.Op = op;
					req.Backend = backend;
					req.Dn = args[i + 1];
					ldapModification.eOpType opType;
					switch (args[i + 2])
					{
						case "replace": opType = ldapModification.eOpType.Replace; break;
						case "add": opType = ldapModification.eOpType.Add; break;
						case "delete": opType = ldapModification.eOpType.Delete; break;
						default: return usage("unknown modify operation " + args[i + 2]);
					}
					string[] values = new string[args.Length - i - 4];
					Array.Copy(args, i + 4, values, 0, values.Length);
					req.ModList.Mods.Add(new ldapModification(opType, args[i + 3], values));
					new gwLdapModifyRequest(req).processRequest();
				}
				else
					return usage("unknown request " + args[i]);
			}
			catch (LdapException ex)
			{
				// malformed dn, filter or attribute of the request
				ldapResult.eResType code = ex.LdapResCode == ldapResult.eResType.LDAP_SUCCESS ? ldapResult.eResType.LDAP_OTHER : ex.LdapResCode;
				new ldapResult(newSearch(conn, op, backend), code, ex.Message).sendResult();
			}
			catch (FormatException ex)
			{
				return usage(ex.Message);
			}
			return conn.LastResCode == ldapResult.eResType.LDAP_SUCCESS ? 0 : 1;
		}

		private static ldapSearchRequest newSearch(ldapConnection conn, ldapOperation op, ldapBackend backend)
		{
			ldapSearchRequest req = new ldapSearchRequest();
			req.Conn = conn;
			req.Op = op;
			req.Backend = backend;
			return req;
		}

		/// <summary>
		/// check the bound credentials by a session for them; refused: invalidCredentials
		/// </summary>
		private static bool bind(ldifConnection conn, ldapOperation op, ldapBackend backend)
		{
			ldapSearchRequest req = newSearch(conn, op, backend);
			try
			{
				((gwLdapConfig)backend.Cfg).ConnMgr.getUnlockedGWSessionAndLockIt(req).Unlock();
				return true;
			}
			catch (Exception ex)
			{
				new ldapResult(req, ldapResult.eResType.LDAP_INVALID_CREDENTIALS, fullMessage(ex)).sendResult();
				return false;
			}
		}

		private static string fullMessage(Exception ex)
		{
			string msg = ex.Message;
			for (ex = ex.InnerException; ex != null; ex = ex.InnerException)
				msg += ": " + ex.Message;
			return msg;
		}
	}
}
