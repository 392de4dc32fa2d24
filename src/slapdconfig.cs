/*
 * Reads and writes an OpenLDAP slapd configuration file for a groupware LDAP backend. readConfig
 * splits each line with StringTokenizer and follows include lines recursively. It opens a new
 * ldapBackendDB for each database line and routes later directives to the database opened most
 * recently. writeConfig needs a database named gw602 in the list, then writes a fixed header,
 * schema includes, the optional TLS block from TLSSettingsCl, the suffix and the map file.
 * resetToDefault replaces the database list with one default gw602 database and copies the schema
 * directory again from its default location.
 */
using System;
using System.IO;
using System.Collections;

using Dalvavia.Groupware;
using GW602INT = Dalvavia.Groupware.GW602INT;

namespace Dalvavia.Ldap
{
	public class slapdConfig
	{		
		/// <summary>
		/// Holds the values of the slapd TLS directives; WriteSettings leaves out any field that is
		/// null or empty.
		/// </summary>
		public class TLSSettingsCl
		{
			public string TLSCACertificateFile;
			public string TLSCACertificatePath;
			public string TLSCertificateFile;
			public string TLSCertificateKeyFile;
			public string TLSCipherSuite;
			public string TLSVerifyClient;

			public void resetToDefault()
			{
				TLSCACertificateFile = null;
				TLSCertificateFile = null;
				TLSCertificateKeyFile = null;
				TLSCACertificatePath = null;
				TLSCipherSuite = null;
				TLSVerifyClient = null;
			}

			/// <summary>
			/// The code reads properties 921, 922 and 923 from the admin configuration and uses
			/// props[0] as flags for client verification and protocols, props[1] as four path
			/// strings, and props[2] as one flag per cipher.
			/// </summary>
			public void ReadSettings(GWSession ses, bool setPaths)
			{
				GWConfig cfg = ses.GetConfiguration(GW602INT.ConfigType.GW602_CFGT_ADMIN);
				Property[] props = cfg.GetProperties( new int[]{ 921, 922, 923 });
				
				// Verification is chosen from two flags: first flag false gives "never", first
				// true and second false gives "try", both true gives "demand".
				TLSVerifyClient = "never";
				// TLSCipherSuite starts as null, and concatenating onto null yields just the
				// appended text. So flag props[0][4] plus props[2][3] gives
				// ":+SSLv2:DES-CBC3-SHA", and no flags leaves it null so nothing is written.
				TLSCipherSuite = null;
				if( props[0].Value.MVBoolean[0] )
				{
					TLSVerifyClient = "try";
					if( props[0].Value.MVBoolean[1] )
					{
						TLSVerifyClient = "demand";
					}
				}

				// When setPaths is false, the four path fields keep whatever values they already
				// had, for example null after resetToDefault.
				if (setPaths)
				{
     					TLSCertificateFile = toUnixPath(props[1].Value.MVString[ 0 ]);
     					TLSCertificateKeyFile = toUnixPath(props[1].Value.MVString[ 1 ]);
					TLSCACertificatePath = toUnixPath(props[1].Value.MVString[ 2 ]);
					TLSCACertificateFile = toUnixPath(props[1].Value.MVString[ 3 ]);
				}

				if( props[0].Value.MVBoolean[ 4 ] ) TLSCipherSuite += ":+SSLv2";
				if( props[0].Value.MVBoolean[ 5 ] ) TLSCipherSuite += ":+SSLv3";
				if( props[2].Value.MVBoolean[ 0 ] ) TLSCipherSuite += ":NULL-MD5";
				if( props[2].Value.MVBoolean[ 1 ] ) TLSCipherSuite += ":IDEA-CBC-MD5";
				if( props[2].Value.MVBoolean[ 2 ] ) TLSCipherSuite += ":DES-CBC-MD5";
				if( props[2].Value.MVBoolean[ 3 ] ) TLSCipherSuite += ":DES-CBC3-SHA";
				if( props[2].Value.MVBoolean[ 4 ] ) TLSCipherSuite += ":RC4-MD5";
				if( props[2].Value.MVBoolean[ 5 ] ) TLSCipherSuite += ":RC2-CBC-MD5";
				if( props[2].Value.MVBoolean[ 6 ] ) TLSCipherSuite += ":DES-CBC-SHA";
				if( props[2].Value.MVBoolean[ 7 ] ) TLSCipherSuite += ":DES-CFB-M1";
				if( props[2].Value.MVBoolean[ 8 ] ) TLSCipherSuite += ":EXP-RC4-MD5";
				if( props[2].Value.MVBoolean[ 9 ] ) TLSCipherSuite += ":EXP-RC2-CBC-MD5";
				if( props[2].Value.MVBoolean[ 10 ] ) TLSCipherSuite += ":DES-CBC3-MD5";
			}
			/// <summary>
			/// Turns every backslash into a forward slash, so "C:\certs\a.pem" becomes
			/// "C:/certs/a.pem". A null path throws NullReferenceException.
			/// </summary>
			public static string toUnixPath( string path )
			{
				return path.Replace( "\\", "/" );
			}

			public static bool EmptyStr(string str)
			{
				return str == null || str == "";
			}

			/// <summary>
			/// Path values are written inside double quotes. TLSVerifyClient and TLSCipherSuite are
			/// written without quotes.
			/// </summary>
			public void WriteSettings(TextWriter tw )
			{
				tw.WriteLine( "#Ldap over SSL" );
				if(!EmptyStr(TLSCACertificateFile))
					tw.WriteLine("TLSCACertificateFile \t\"" + TLSCACertificateFile + "\"");
				if(!EmptyStr(TLSCertificateFile))
					tw.WriteLine("TLSCertificateFile \t\"" + TLSCertificateFile + "\"");
				if(!EmptyStr(TLSCertificateKeyFile))
					tw.WriteLine("TLSCertificateKeyFile \t\"" + TLSCertificateKeyFile + "\"");
				if(!EmptyStr(TLSCACertificatePath))
					tw.WriteLine("TLSCACertificatePath \t\"" + TLSCACertificatePath + "\"");
				if(!EmptyStr(TLSVerifyClient))
					tw.WriteLine("TLSVerifyClient \t" + TLSVerifyClient);
				if(!EmptyStr(TLSCipherSuite))
					tw.WriteLine("TLSCipherSuite \t" + TLSCipherSuite );
			}
			
		}

		public TLSSettingsCl TLSSettings;

		/// <summary>
		/// Database that receives the directives that follow. It stays set across include files and
		/// across separate readConfig calls.
		/// </summary>
		private ldapBackendDB m_selDatabase;
		private ArrayList m_databases;
		private ldapSettings m_settings;
		
		/// <summary>
		/// The database list starts empty, so writeConfig throws until readConfig or resetToDefault
		/// adds a gw602 database.
		/// </summary>
		public slapdConfig( ldapSettings settings )
		{
			m_settings = settings;
			m_databases = new ArrayList();
			TLSSettings = new TLSSettingsCl();
		}

		/// <summary>
		/// The map file comes from the settings given to the constructor, while the schema paths
		/// come from the settings parameter.
		/// </summary>
		public void resetToDefault( ldapSettings settings )
		{
			TLSSettings.resetToDefault();
			ldapBackendDB gw = ldapBackendDB.ldapGW602BackendDB;
			gw.m_mapFile = m_settings.MappingsFileXml;
			m_databases.Clear();
			m_databases.Add( gw );

			//restore slapd schemas
			restoreSchemasDefault( settings );
		}

		public void readConfig( ldapSettings settings )
		{
			readConfig( settings.SlapdConfigFileW );			
		}
		/// <summary>
		/// Lines are skipped only when empty or when '#' is the very first character. Directives
		/// that come before any database line reach the default branch with no database selected
		/// and are ignored. The list is never cleared here, so reading twice adds the databases
		/// again.
		/// </summary>
		public void readConfig(string slapdConfFile)
		{
			try
			{
				using( TextReader tr = new StreamReader( slapdConfFile ) )
				{
				    StringTokenizer tok = new StringTokenizer(" \t");

					string line;
					while( ( line = tr.ReadLine() ) != null )
					{
						if( line.Length == 0 || line[0] == '#' )
							continue;
						string[] args = tok.Tokenize( line );
						// A line made only of spaces and tabs gives no tokens.
						if( args.Length < 1 ) continue;
						switch( args[0] )
						{
							case "include":
								if( args.Length < 2 ) throw new Exception("Missing include parametr");
								// Recursion shares m_selDatabase, so an included file can open a
								// database or add to the current one.
								readConfig( args[1] );
							break;
							case "database":
							{
								if( args.Length < 2 ) throw new Exception("Missing database type parametr");
								m_selDatabase = new ldapBackendDB( args[1] );
								m_databases.Add( m_selDatabase );
							}
							break;
							case "suffix":
								if( args.Length < 2 ) throw new Exception("Missing sufix dn parametr");
								if( m_selDatabase == null ) throw new Exception("suffix line must appear inside a database section");
								m_selDatabase.Suffix = args[1];
							break;
							default:
								if( m_selDatabase != null )
									m_selDatabase.config( args );
							break;
						}
					}
				}
			}
			catch( Exception ex )
			{
				// A failure inside an included file gets wrapped once at each include level, and
				// each message names that level's file.
				throw new Exception( "Exception when reading config file : " + slapdConfFile, ex );
			}
		}

		/// <summary>
		/// Overwrites the configuration file. The TLS block is written only when the base settings
		/// report an SSL URL.
		/// </summary>
		public void writeConfig( ldapSettings settings )
		{
			TestGW602BackendDB();
			
			using( TextWriter tw = new StreamWriter( settings.SlapdConfigFileW )	)
			{
				tw.WriteLine("###################################################");
				tw.WriteLine("#"); 
				tw.WriteLine("# GW602 LDAP Backend configuration file");
				tw.WriteLine("#");
				tw.WriteLine("# This is generated file by libLdapNet.dll");
				tw.WriteLine("#");
				tw.WriteLine("# Please don't modify this file, you'd better use GW LDAP configuration tool");
				tw.WriteLine("#");
				tw.WriteLine("###################################################");

				tw.WriteLine( "" );
				tw.WriteLine( "" );
				tw.WriteLine( "" );
				tw.WriteLine( "ucdata-path .");
				tw.WriteLine( "" );
				tw.WriteLine( "include\t\"" + settings.SlapdSchemaPath + "/core.schema\"" );
				tw.WriteLine( "include\t\"" + settings.SlapdSchemaPath + "/cosine.schema\"" );
				tw.WriteLine( "include\t\"" + settings.SlapdSchemaPath + "/inetorgperson.schema\"" );
				tw.WriteLine( "# Groupware abstract mapping " );
				tw.WriteLine( "include\t\"" + settings.SlapdSchemaPath + "/gw.schema\"" );
				tw.WriteLine( "# Nis, samba ... " );
				tw.WriteLine( "include   \"" + settings.SlapdSchemaPath + "/nis.schema\"" );
				tw.WriteLine( "# Mail clients extension (Outlook, Mozilla, Thunderbird,.. )" );
				tw.WriteLine( "include   \"" + settings.SlapdSchemaPath + "/extension.schema\"" );
				tw.WriteLine( "" );
				tw.WriteLine( "# Define global ACLs to disable default read access." );
				tw.WriteLine( "" );
				tw.WriteLine( "# Do not enable referrals until AFTER you have a working directory" );
				tw.WriteLine( "# service AND an understanding of referrals."  );
				tw.WriteLine( "#referral\tldap://root.openldap.org" );
				tw.WriteLine( "" );
				tw.WriteLine( "pidfile\tslapd.pid" );
				tw.WriteLine( "argsfile\tslapd.args" );
				tw.WriteLine( "" );
				tw.WriteLine( "# Load dynamic backend modules:" );
				tw.WriteLine( "# modulepath\t%MODULEDIR%" );
				tw.WriteLine( "# moduleload\tback_bdb.la" );
				tw.WriteLine( "# moduleload\tback_ldap.la" );
				tw.WriteLine( "# moduleload\tback_ldbm.la" );
				tw.WriteLine( "# moduleload\tback_passwd.la" );
				tw.WriteLine( "# moduleload\tback_shell.la" );
				
				tw.WriteLine( "" );
				tw.WriteLine( "# Sample security restrictions" );
				tw.WriteLine( "#\tRequire integrity protection (prevent hijacking)" );
				tw.WriteLine( "#\tRequire 112-bit (3DES or better) encryption for updates" );
				tw.WriteLine( "#\tRequire 63-bit encryption for simple bind" );
				tw.WriteLine( "# security ssf=1 update_ssf=112 simple_bind=64" );
				tw.WriteLine( "" );
				
				
				tw.WriteLine( "# Sample access control policy:" );
				tw.WriteLine( "#\tRoot DSE: allow anyone to read it" );
				tw.WriteLine( "#\tSubschema (sub)entry DSE: allow anyone to read it" );
				tw.WriteLine( "#\tOther DSEs:" );
				tw.WriteLine( "#\t\tAllow self write access" );
				tw.WriteLine( "#\t\tAllow authenticated users read access" );
				tw.WriteLine( "#\t\tAllow anonymous users to authenticate" );
				tw.WriteLine( "#\tDirectives needed to implement policy:" );
				tw.WriteLine( "# access to dn.base=\"\" by * read" );
				tw.WriteLine( "# access to dn.base=\"cn=Subschema\" by * read" );
				tw.WriteLine( "# access to *" );
				tw.WriteLine( "#\tby self write" );
				tw.WriteLine( "#\tby users read" );
				tw.WriteLine( "#\tby anonymous auth" );
				tw.WriteLine( "#" );
				tw.WriteLine( "# if no access controls are present, the default policy is:"  );
				tw.WriteLine( "#\tAllow read by all" );
				tw.WriteLine( "#"  );
				tw.WriteLine( "# rootdn can always write!"  );
		
				tw.WriteLine();
				tw.WriteLine("# No password, anon DN, V2 bind");
				tw.WriteLine("allow bind_anon_dn bind_v2");
				tw.WriteLine("#bind_anon_cred");
				tw.WriteLine();
				tw.WriteLine("###################################################");
				tw.WriteLine();

				tw.WriteLine("# GW602 Database definition" );
				// Uses the first gw602 database in the list; any other databases are not written.
				tw.WriteLine("database " + GW602BackendDB.Name );
				tw.WriteLine();
			
				if(settings.BaseSettings.HasSSLURL())
					TLSSettings.WriteSettings(tw);
				tw.WriteLine();
				tw.WriteLine();
				tw.WriteLine("# Backend suffix");
				// Backslashes are doubled because GetNextToken drops one backslash before each
				// escaped character, so "a\b" written here as "a\\b" reads back as "a\b". A null
				// suffix gives an empty quoted value.
				tw.WriteLine("suffix \"" + GW602BackendDB.Suffix?.Replace( "\\", "\\\\" ) + "\"" );
				tw.WriteLine();
				tw.WriteLine();
				tw.WriteLine("# Mapping file between LDAP <=> GW Classes and attributes (XML file)");
				tw.WriteLine("mapfile \"" + GW602BackendDB.MapFile?.Replace( "\\", "\\\\" ) + "\"" );
				tw.WriteLine();
			}
		}


		/// <summary>
		/// Source files are listed before the target is removed. Whatever sits at the target path,
		/// file or directory tree, is deleted, and the directory is created again. Only top-level
		/// files are copied, with overwrite.
		/// </summary>
		public void restoreSchemasDefault( ldapSettings settings )
		{
			string [] files = Directory.GetFiles(settings.DefaultSlapdSchemaPathW, "*.*");

			if( File.Exists( settings.SlapdSchemaPathW ) )
			{
				File.Delete( settings.SlapdSchemaPathW );
			}
			if( Directory.Exists( settings.SlapdSchemaPathW ) )
			{
				Directory.Delete( settings.SlapdSchemaPathW, true );
			}

			Directory.CreateDirectory( settings.SlapdSchemaPathW );
			
			foreach( string file in files )
			{
				string sFileTrg = settings.SlapdSchemaPathW + "/" + Path.GetFileName( file );
				File.Copy( file, sFileTrg, true );
			}
		}
		
		public ArrayList BackendsDBs { get { return m_databases; } }

		/// <summary>
		/// Guard used by writeConfig before it reads GW602BackendDB.
		/// </summary>
		public void TestGW602BackendDB()
		{
			if( GW602BackendDB == null )
				 throw new Exception("In slapd config is not gw602 backend database definition");
		}

		/// <summary>
		/// Runs a linear search on every access and returns the first database named exactly
		/// "gw602", or null if there is none.
		/// </summary>
		public ldapBackendDB GW602BackendDB
		{
			get
			{
				foreach( ldapBackendDB db in m_databases )
				{
					if( db.IsGW602 ) return db;
				}
				return null;
			}
		}
	}

	public class ldapBackendDB
	{
		public static string GW602BackendName = "gw602";
		/// <summary>
		/// Each access builds a new instance with a placeholder suffix and no map file.
		/// </summary>
		public static ldapBackendDB ldapGW602BackendDB
		{
			get
			{
				 ldapBackendDB gw = new ldapBackendDB( GW602BackendName );
				gw.Suffix = "dc=mydomain,dc=com";
				return gw;
			}
		}

		public string Suffix;
		internal string m_mapFile;

		string m_name;

		public ldapBackendDB( string name )
		{
			m_name = name;
		}

		//type database args
		public void config(string[] args)
		{
			// Only mapfile is recognised; every other directive inside a database section is
			// ignored.
			switch( args[0] )
			{
				case "mapfile":
				{
					if( args.Length < 2 ) throw new Exception("Missing mapfile parametr");
					m_mapFile = args[1];
				}
				break;
			}
		}

		/// <summary>
		/// Comparison is case-sensitive, so "GW602" does not count.
		/// </summary>
		public bool IsGW602 { get { return m_name == GW602BackendName; } }
		public string Name { get { return m_name; } }
		public string MapFile { get { return m_mapFile;} }
	}

	//
	// Tokenizer
	//

	public class StringTokenizer
	{
		private string m_sepChars;

		public StringTokenizer(string sepChars)
		{
			m_sepChars = sepChars;
		}

		public string[] Tokenize( string str)
		{
			return Tokenize( str, m_sepChars );
		}

		/// <summary>
		/// GetNextToken takes str by ref and removes quote and escape characters from it, so nPos
		/// always indexes the shortened string. For the line suffix "dc=a, dc=b" the result is
		/// ["suffix", "dc=a, dc=b"].
		/// </summary>
		public string[] Tokenize(string str, string sepChars)
		{
			try
			{
			    ArrayList arrTokens = new ArrayList();

			    int nPos = 0;

			    do {
				    string token = GetNextToken(ref str, ref nPos, sepChars);
				    if (token == null)
				    {
					    break;
				    }
				    // GetNextToken leaves nPos on the separator that ended the token, and this
				    // step moves past it. Runs of separators are skipped inside the next call.
				    nPos++;
				    arrTokens.Add( token );
			    } while (nPos < str.Length);

			    return (string[])arrTokens.ToArray( typeof( string  ));
			}
			catch( Exception ex )
			{
				// The message shows the line as already changed by the removals.
				throw new Exception( "Exception when tokenizing config line: " + str, ex );
			}
		}

		/// <summary>
		/// Skips leading separators and returns null if only separators remain. It then reads until
		/// an unquoted separator or the end of the string, so an unclosed quote runs to the end of
		/// the line.
		/// </summary>
		protected string GetNextToken(ref string str, ref int nPos, string sepChars)
		{
			//skip separation chars
			int i;
			for (i = nPos; i < str.Length && sepChars.IndexOf( str[ i ]) != -1; i++ )
			  ;

			if (i == str.Length)
				return null;

			int start = i;
			bool isQuoted = false;
			while (i < str.Length) 
			{
				switch (str[i])
				{
					case '\"':
					{
						// The quote character itself is removed and i is not advanced, because the
						// next character has moved into position i.
						isQuoted = ! isQuoted;
						str = str.Remove(i, 1);
						break;
					}
					
					case '\\':
					{
						// A backslash that is the last character stays in the token.
						if (i + 1 < str.Length)
							str = str.Remove( i, 1);
						// After the removal, i points at the escaped character, and skipping it
						// means an escaped quote does not switch quoting and an escaped space does
						// not split: a\ b becomes "a b".
						i++;				//skip one, doesn't matter if it's a quote
						break;
					}
					
					default:
					{
						if (! isQuoted)
						{
							if (sepChars.IndexOf( str[i] ) != -1 )
							{
								nPos = i;
								return str.Substring(start, i - start);
							}
						}
						i++;
						break;
					}
				}
			}
			nPos = i;
			// Reached when the end of the string comes before any unquoted separator, so nPos
			// equals the length and the loop in Tokenize stops.
			return str.Substring(start);
		}

	}

}
