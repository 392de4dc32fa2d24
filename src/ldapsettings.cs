/*
 * Ties together one named set of LDAP server settings kept as files in a working directory: the
 * base settings XML, the slapd configuration and the mapping XML. The public constructor either
 * resets all three to defaults and writes them, or reads them back, in the order base settings,
 * slapd config, mappings. SaveSettings writes the same three files again. Every file name comes
 * from the settings name through the properties at the end, and the W variants add the working
 * directory in front.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Dalvavia.Ldap
{
	public class ldapSettings
	{
		#region private fileds & methods
		private ldapBaseSettings	m_baseSettings;
		private slapdConfig			m_slapdConfig;
		private gwLdapConfig		m_gwLdapConfig;

		private string				m_workingDirectory;
		private string				m_settingsName;

		/// <summary>
		/// Leaves m_settingsName unset; the public constructor assigns it before any file is
		/// touched, and every file-name property depends on it.
		/// </summary>
		private ldapSettings(string settingsName, string workingDirectory)
		{
			m_baseSettings = new ldapBaseSettings();
			m_slapdConfig = new slapdConfig(this);
			m_gwLdapConfig = new gwLdapConfig();
			m_workingDirectory = workingDirectory;	
		}

		#region public fileds

		static string m_defaultSettingsName = "default";
		#endregion

		#endregion

		#region constructors

		/// <summary>
		/// Create settings instance
		/// </summary>
		/// <param name="settingsName">Name under which settings are saved</param>
		/// <param name="bCreateAndSave">True - create default settings, False - read settings from file</param>
		public ldapSettings(string settingsName, bool bCreateAndSave, string workingDirectory) : this(settingsName, workingDirectory)
		{
			// A null name throws NullReferenceException at IndexOfAny. The name "default" is
			// refused because files named after it are read as the starting mappings and schema.
			if (settingsName.IndexOfAny(Path.InvalidPathChars) != -1)
				throw new Exception("Settings name can't contain invalid filename characters");
			if (settingsName == m_defaultSettingsName)
				throw new Exception("Settings default is reserverd");
			m_settingsName = settingsName;

			if (bCreateAndSave)
			{
				m_baseSettings.resetToDefault();
				writeBaseSettings();

				m_slapdConfig.resetToDefault(this);
				m_slapdConfig.writeConfig(this);

				resetMappingsToDefault();
				writeMappings();
			}
			else
			{
				readBaseSettings();

				m_slapdConfig.restoreSchemasDefault(this);
				m_slapdConfig.readConfig(this);

				readMappings();
			}
		}
		#endregion

		#region public methods

		public void SaveSettings()
		{
			writeBaseSettings();
			m_slapdConfig.writeConfig(this);
			writeMappings();
		}

		/// <summary>
		/// The parameter shadows the field, hence this. The map file is repointed to the new
		/// relative mapping name before saving, so the slapd config written next names the mapping
		/// file saved with it.
		/// </summary>
		public void SaveSettingsAs(string m_settingsName)
		{
			this.m_settingsName = m_settingsName;
			m_slapdConfig.GW602BackendDB.m_mapFile = MappingsFileXml;
			SaveSettings();
		}

		#endregion

		#region IO
		private void readBaseSettings()
		{
			XmlSerializer serializer = new XmlSerializer(typeof(ldapBaseSettings));
			// FileMode.Open throws if the file is missing. The reader prohibits DTDs and has no
			// resolver, so no external entities are loaded.
			FileStream fs = new FileStream(BaseSettingsFileW, FileMode.Open);
			System.Xml.XmlTextReader xmlr = new System.Xml.XmlTextReader(fs);
			xmlr.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
			xmlr.XmlResolver = null;
			try
			{
				// Replaces m_baseSettings with a new object, so a reference taken earlier from
				// BaseSettings still points to the old one.
				m_baseSettings = (ldapBaseSettings)serializer.Deserialize(xmlr);
			}
			finally
			{
				xmlr.Close();
			}
		}

		private void writeBaseSettings()
		{
			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(ldapBaseSettings));
				System.Xml.XmlTextWriter xmlw = new System.Xml.XmlTextWriter(BaseSettingsFileW, new System.Text.UTF8Encoding());
				xmlw.Formatting = System.Xml.Formatting.Indented;
				serializer.Serialize(xmlw, m_baseSettings);
				xmlw.Close();
			} 
			catch (Exception exc)
			{
				// toCmdLineOptions runs checkSettings, so a null server or application name makes
				// this handler throw ArgumentNullException instead of the wrapping exception.
				throw new Exception("Exception while writing settings XML file: " + m_baseSettings.ToString() +
					m_baseSettings.toCmdLineOptions(), exc);
			}
		}

		private void readMappings()
		{
			m_gwLdapConfig = gwLdapConfig.readConfig(MappingsFileXmlW);
		}


		private void writeMappings()
		{
			m_gwLdapConfig.writeConfig(MappingsFileXmlW);
		}

		/// <summary>
		/// Loads the default mapping file, then creates either common mapping set that is not
		/// already present by name; when both exist, only the load takes effect.
		/// </summary>
		private void resetMappingsToDefault()
		{
			m_gwLdapConfig = gwLdapConfig.readConfig(DefaultMappingsFileXmlW);
			if (Mappings.MappingsCollection.getMappingsByName(gwMappingsCollection.CommonMappingName) == null)
				Mappings.MappingsCollection.createCommonMappings(gwMappingsCollection.CommonMappingName);
			if (Mappings.MappingsCollection.getMappingsByName(gwMappingsCollection.CommonMappingAdName) == null)
				Mappings.MappingsCollection.createCommonMappings(gwMappingsCollection.CommonMappingAdName);
		}

		public void CreateLdapSchemaFromGwDatabase(string name, Groupware.GWSession ses, int[] pRDNsTags)
		{
			if (Mappings.MappingsCollection.DefaultMappings == null)
				throw new Exception("Default mappings doesn't exist!!");
			// StreamWriter overwrites gw.schema, and the using block closes it even if generation
			// throws. The named mappings are first filled from the session and RDN tags, then
			// write their LDAP classes into the file.
			using (TextWriter gwSchema = new StreamWriter(SlapdGwSchemaFileW))
			{
				Mappings.MappingsCollection.getMappingsByName(name).createCommonGwMappings(ses, pRDNsTags);
				Mappings.MappingsCollection.getMappingsByName(name).createCommonGwMappingsLdapClasses(ses, gwSchema);
			}
		}

		#endregion 

		public string toCmdLineOptions()
		{
			// The config file is named without the working directory, so it resolves against the
			// current directory of the process that receives these options.
			return "-f \"" + SlapdConfigFile + "\" " + BaseSettings.toCmdLineOptions() + " ";
		}

		public void addCmdArgs(System.Collections.ArrayList args)
		{
			// Adds only the config file; the base settings are not added here.
			args.Add("-f");
			args.Add(SlapdConfigFile);
		}

		#region public properties
		public ldapBaseSettings BaseSettings	{get{return m_baseSettings;}}
		public string BaseSettingsFile			{get{return m_settingsName+"-base.xml";}}
		/// <summary>
		/// The working directory is joined by plain concatenation, so it must end with a separator:
		/// "work/" and "site" give "work/site-base.xml".
		/// </summary>
		public string BaseSettingsFileW			{get{return m_workingDirectory+BaseSettingsFile;}}

		public slapdConfig SlapdConfig	{get{return m_slapdConfig;}}
		public string SlapdConfigFile	{get{return m_settingsName+"-slapd.conf";}}
		public string SlapdConfigFileW	{get{return m_workingDirectory+SlapdConfigFile;}}
		public string SlapdSchemaPath	{get{return m_settingsName+"-schema";}}
		public string SlapdSchemaPathW	{get{return m_workingDirectory+SlapdSchemaPath;}}
		/// <summary>
		/// Uses '/' inside the schema directory, so the settings "site" give
		/// "site-schema/gw.schema".
		/// </summary>
		public string SlapdGwSchemaFile	{get{return SlapdSchemaPath+"/gw.schema";}}
		public string SlapdGwSchemaFileW	{get{return SlapdSchemaPathW+"/gw.schema";}}
		public string DefaultSlapdSchemaPath	{get{return m_defaultSettingsName+"-schema";}}
		public string DefaultSlapdSchemaPathW	{get{return m_workingDirectory+DefaultSlapdSchemaPath;}}

		public gwLdapConfig	Mappings	{get{return m_gwLdapConfig;}}
		public string MappingsFile		{get{return m_settingsName+"-mapp";}}
		public string MappingsFileW		{get{return m_workingDirectory+MappingsFile;}}
		public string MappingsFileXml		{get{return MappingsFile+".xml";}}
		public string MappingsFileXmlW		{get{return MappingsFileW+".xml";}}
		public string MappingsFileXsd		{get{return MappingsFile+".xsd";}}
		public string MappingsFileXsdW		{get{return MappingsFileW+".xsd";}}

		public string WorkingDirectory	{get{return m_workingDirectory;}}

		public string DefaultMappingsFileXml	{get{return m_defaultSettingsName+"-mapp.xml";}}
		public string DefaultMappingsFileXmlW	{get{return m_workingDirectory+DefaultMappingsFileXml;}}

		#endregion
	}

}
