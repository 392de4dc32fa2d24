/*
 * Reads and writes the backend's mapping file as XML through XmlSerializer; only the mappings
 * collection is serialized, while the connection manager is built fresh by the constructor, also
 * for each deserialized instance.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// gw602 backend configuration - the mapping file
	/// </summary>
	[XmlRoot("gwLdapConfig")]
	public class gwLdapConfig
	{
		private gwMappingsCollection m_mappingsCollection;
		private gwConnectionManager m_connMgr;

		public gwLdapConfig()
		{
			m_mappingsCollection = new gwMappingsCollection();
			// The manager keeps this config to reach the mappings when it opens sessions.
			m_connMgr = new gwConnectionManager(this);
		}

		/// <summary>
		/// read the mapping file
		/// </summary>
		public static gwLdapConfig readConfig(string file)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(gwLdapConfig));
			using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
			{
				XmlTextReader xmlr = new XmlTextReader(fs);
				// DTDs are refused and no resolver is set, so the file cannot pull in external
				// entities.
				xmlr.DtdProcessing = DtdProcessing.Prohibit;
				xmlr.XmlResolver = null;
				return (gwLdapConfig)serializer.Deserialize(xmlr);
			}
		}

		/// <summary>
		/// write the mapping file
		/// </summary>
		public void writeConfig(string file)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(gwLdapConfig));
			using (XmlTextWriter xmlw = new XmlTextWriter(file, new System.Text.UTF8Encoding()))
			{
				xmlw.Formatting = Formatting.Indented;
				serializer.Serialize(xmlw, this);
			}
		}

		/// <summary>
		/// Serialized as a mappingsCollection element with one mappings child per gwMappings item.
		/// </summary>
		[XmlArray("mappingsCollection"), XmlArrayItem("mappings", typeof(gwMappings))]
		public gwMappingsCollection MappingsCollection
		{
			get{return m_mappingsCollection;}
			set{m_mappingsCollection = value;}
		}

		[XmlIgnore]
		public gwConnectionManager ConnMgr	{get{return m_connMgr;}}
	}
}
