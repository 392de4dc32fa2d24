// Part of the stand-in for the GW602 Groupware client library (the real one cannot be had):
// the database, one XML file holding the catalogue, the system UIDs, the objects and the configuration.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Dalvavia.Groupware
{
	/// <summary>
	/// One database file in memory; the sessions on one path in one process share it. Every change is
	/// written back to the file. Lock the store while using its objects.
	/// </summary>
	internal class GWStore
	{
		private static readonly Dictionary<string, GWStore> s_stores = new Dictionary<string, GWStore>();

		private string m_path;
		private DateTime m_fileTime;
		private List<string> m_comments = new List<string>();
		private List<ClassInfo> m_classes = new List<ClassInfo>();
		private List<PropertyInfo> m_props = new List<PropertyInfo>();
		private Dictionary<int, PropertyInfo> m_propsByTag = new Dictionary<int, PropertyInfo>();
		private Dictionary<string, PropertyInfo> m_propsByName = new Dictionary<string, PropertyInfo>();
		private UID m_configsFolder;
		private UID m_publicFolder;
		private UID m_ldapUsers;
		private Dictionary<RelSystemUID, UID> m_relUids = new Dictionary<RelSystemUID, UID>();
		private List<Dictionary<int, object>> m_objects = new List<Dictionary<int, object>>();
		private Dictionary<UID, Dictionary<int, object>> m_index = new Dictionary<UID, Dictionary<int, object>>();
		private Dictionary<GW602INT.ConfigType, Dictionary<int, object>> m_configs = new Dictionary<GW602INT.ConfigType, Dictionary<int, object>>();
		private long m_nextUid;

		private GWStore(string path)
		{
			m_path = path;
		}

		/// <summary>
		/// the store of the file, read again when the file changed since it was read or written
		/// </summary>
		internal static GWStore Open(string file)
		{
			if (file == null || file.Trim().Length == 0)
				throw new GWException("No database given");
			string path = Path.GetFullPath(file);
			if (!File.Exists(path))
				throw new GWException("Cannot open the database '" + file + "': no such file");
			GWStore store;
			lock (s_stores)
			{
				if (!s_stores.TryGetValue(path, out store))
				{
					store = new GWStore(path);
					s_stores[path] = store;
				}
			}
			lock (store)
			{
				if (store.m_fileTime != File.GetLastWriteTimeUtc(path))
					store.load();
			}
			return store;
		}

		internal List<ClassInfo> Classes { get { return m_classes; } }
		internal List<PropertyInfo> Properties { get { return m_props; } }
		internal UID ConfigsFolder { get { return m_configsFolder; } }
		internal UID PublicFolder { get { return m_publicFolder; } }
		internal UID LdapUsers { get { return m_ldapUsers; } }
		internal Dictionary<RelSystemUID, UID> RelUids { get { return m_relUids; } }
		/// <summary>
		/// the objects in file order, each its values by tag (tag 1 its UID, tag 5 its class)
		/// </summary>
		internal List<Dictionary<int, object>> Objects { get { return m_objects; } }

		internal Dictionary<int, object> Find(UID uid)
		{
			Dictionary<int, object> values;
			if ((object)uid != null && m_index.TryGetValue(uid, out values))
				return values;
			return null;
		}

		internal Dictionary<int, object> Configuration(GW602INT.ConfigType type)
		{
			Dictionary<int, object> values;
			m_configs.TryGetValue(type, out values);
			return values;
		}

		internal PropertyInfo PropertyByTag(int tag)
		{
			PropertyInfo info;
			m_propsByTag.TryGetValue(tag, out info);
			return info;
		}

		/// <summary>
		/// .NET type of one value of the tag per the catalogue (the item type of a multi value), null when unknown
		/// </summary>
		internal Type ItemType(int tag)
		{
			PropertyInfo info = PropertyByTag(tag);
			Type type = info == null ? null : GWValues.ClrType(info.PropType);
			return type != null && type.IsArray ? type.GetElementType() : type;
		}

		/// <summary>
		/// the value as the catalogue's type of the tag keeps it (GWException when it can't be)
		/// </summary>
		internal object Coerce(int tag, object value)
		{
			PropertyInfo info = PropertyByTag(tag);
			Type type = info == null ? null : GWValues.ClrType(info.PropType);
			if (value == null || type == null)
				return value;
			object res = GWValues.Convert(value, type);
			if (res is DateTime)
				res = utc((DateTime)res);
			else if (res is DateTime[])
			{
				DateTime[] arr = (DateTime[])res;
				for (int i = 0; i < arr.Length; i++)
					arr[i] = utc(arr[i]);
			}
			return res;
		}

		private static DateTime utc(DateTime dt)
		{
			if (dt.Kind == DateTimeKind.Local)
				return dt.ToUniversalTime();
			return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
		}

		internal UID NewUID()
		{
			UID uid;
			do
			{
				uid = (UID)("{" + m_nextUid.ToString("D4", CultureInfo.InvariantCulture) + "}");
				m_nextUid++;
			}
			while (m_index.ContainsKey(uid));
			return uid;
		}

		internal void Add(Dictionary<int, object> values)
		{
			UID uid = (UID)values[GWObjectDataClass.eProperty.UID];
			m_objects.Add(values);
			m_index[uid] = values;
			if (uid.Number >= m_nextUid)
				m_nextUid = uid.Number + 1;
		}

		internal void Remove(UID uid)
		{
			Dictionary<int, object> values = Find(uid);
			if (values == null)
				return;
			m_objects.Remove(values);
			m_index.Remove(uid);
		}

		#region reading

		private void load()
		{
			XDocument doc;
			try
			{
				doc = XDocument.Load(m_path);
			}
			catch (Exception ex)
			{
				throw new GWException("Cannot read the database '" + m_path + "': " + ex.Message);
			}
			m_fileTime = File.GetLastWriteTimeUtc(m_path);
			m_comments.Clear();
			m_classes.Clear();
			m_props.Clear();
			m_propsByTag.Clear();
			m_propsByName.Clear();
			m_relUids.Clear();
			m_objects.Clear();
			m_index.Clear();
			m_configs.Clear();
			m_configsFolder = m_publicFolder = m_ldapUsers = null;
			m_nextUid = 1;
			try
			{
				foreach (XNode node in doc.Nodes())
				{
					if (node is XComment)
						m_comments.Add(((XComment)node).Value);
				}
				XElement root = doc.Root;
				foreach (XElement el in elements(root, "classes", "class"))
					m_classes.Add(new ClassInfo(attr(el, "name", true)));
				foreach (XElement el in elements(root, "properties", "property"))
				{
					PropertyInfo info = new PropertyInfo(attr(el, "name", true),
						int.Parse(attr(el, "tag", true), CultureInfo.InvariantCulture), parseType(attr(el, "type", true)));
					info.ClassName = attr(el, "class", false) ?? "";
					info.PropComment = attr(el, "comment", false) ?? "";
					info.PropTypeMustExist = attr(el, "mustExist", false) == "true" ? PTN.ptnMustExist : PTN.ptnMayExist;
					info.PropTypeFunc = PTF.propPointer;
					m_props.Add(info);
					m_propsByTag[info.PropTagID] = info;
					m_propsByName[info.PropName] = info;
				}
				XElement sys = root.Element("system");
				if (sys != null)
				{
					m_configsFolder = (UID)attr(sys, "configsFolder", false);
					m_publicFolder = (UID)attr(sys, "publicFolder", false);
					m_ldapUsers = (UID)attr(sys, "ldapUsers", false);
					foreach (RelSystemUID rel in Enum.GetValues(typeof(RelSystemUID)))
					{
						string s = attr(sys, rel.ToString(), false);
						if (s != null)
							m_relUids[rel] = (UID)s;
					}
				}
				foreach (XElement el in elements(root, "objects", "object"))
				{
					Dictionary<int, object> values = readValues(el);
					object uid;
					if (!values.TryGetValue(GWObjectDataClass.eProperty.UID, out uid) || uid == null)
						throw new GWException("an object has no uid");
					if (Find((UID)uid) != null)
						throw new GWException("UID " + uid + " is there twice");
					Add(values);
				}
				foreach (XElement el in root.Elements("configuration"))
				{
					GW602INT.ConfigType type = (GW602INT.ConfigType)Enum.Parse(typeof(GW602INT.ConfigType), attr(el, "type", true));
					m_configs[type] = readValues(el);
				}
			}
			catch (GWException ex)
			{
				m_fileTime = DateTime.MinValue;
				throw new GWException("Bad database '" + m_path + "': " + ex.Message);
			}
			catch (Exception ex)
			{
				m_fileTime = DateTime.MinValue;
				throw new GWException("Bad database '" + m_path + "': " + ex.Message);
			}
		}

		private static IEnumerable<XElement> elements(XElement root, string list, string item)
		{
			XElement el = root.Element(list);
			return el == null ? new XElement[0] : el.Elements(item);
		}

		private static string attr(XElement el, string name, bool bRequired)
		{
			XAttribute a = el.Attribute(name);
			if (a == null && bRequired)
				throw new GWException("<" + el.Name + "> has no " + name);
			return a == null ? null : a.Value;
		}

		private static PropertyType parseType(string name)
		{
			return (PropertyType)Enum.Parse(typeof(PropertyType), name.Trim());
		}

		/// <summary>
		/// values of an object or configuration: the attributes uid, class, parent, name (tags 1, 5, 8, 2),
		/// elements named as catalogue properties, and &lt;p tag="" type=""&gt; for any tag
		/// </summary>
		private Dictionary<int, object> readValues(XElement el)
		{
			Dictionary<int, object> values = new Dictionary<int, object>();
			readAttr(el, "uid", GWObjectDataClass.eProperty.UID, PropertyType.UID, values);
			readAttr(el, "class", GWObjectDataClass.eProperty.DataClass, PropertyType.String8, values);
			readAttr(el, "parent", GWObjectDataClass.eProperty.PrimeParent, PropertyType.UID, values);
			readAttr(el, "name", (int)PropertyNameTags.ptName, PropertyType.String8, values);
			foreach (XElement prop in el.Elements())
			{
				int tag;
				PropertyType type;
				if (prop.Name.LocalName == "p")
				{
					tag = int.Parse(attr(prop, "tag", true), CultureInfo.InvariantCulture);
					string typeName = attr(prop, "type", false);
					PropertyInfo info = PropertyByTag(tag);
					if (typeName != null)
						type = parseType(typeName);
					else if (info != null)
						type = info.PropType;
					else
						throw new GWException("<p tag=\"" + tag + "\"> has no type");
				}
				else
				{
					PropertyInfo info;
					if (!m_propsByName.TryGetValue(prop.Name.LocalName, out info))
						throw new GWException("unknown property <" + prop.Name.LocalName + ">");
					tag = info.PropTagID;
					type = info.PropType;
				}
				values[tag] = readValue(prop, type);
			}
			return values;
		}

		private void readAttr(XElement el, string name, int tag, PropertyType type, Dictionary<int, object> values)
		{
			string s = attr(el, name, false);
			if (s == null)
				return;
			PropertyInfo info = PropertyByTag(tag);
			values[tag] = GWValues.FromText(s, GWValues.ClrType(info != null ? info.PropType : type));
		}

		private static object readValue(XElement prop, PropertyType type)
		{
			Type clr = GWValues.ClrType(type);
			if (clr == null)
				throw new GWException("<" + prop.Name + "> has a type without values: " + type);
			if (!clr.IsArray)
				return GWValues.FromText(prop.Value, clr);
			Type item = clr.GetElementType();
			List<XElement> items = new List<XElement>(prop.Elements("v"));
			if (items.Count == 0 && prop.Value.Trim().Length > 0)
				items.Add(prop);
			Array arr = Array.CreateInstance(item, items.Count);
			for (int i = 0; i < items.Count; i++)
				arr.SetValue(GWValues.FromText(items[i].Value, item), i);
			return arr;
		}

		#endregion

		#region writing

		/// <summary>
		/// write the whole database back to its file
		/// </summary>
		internal void Save()
		{
			XElement root = new XElement("groupware");
			XElement classes = new XElement("classes");
			foreach (ClassInfo info in m_classes)
				classes.Add(new XElement("class", new XAttribute("name", info.ClassName)));
			root.Add(classes);

			XElement props = new XElement("properties");
			foreach (PropertyInfo info in m_props)
			{
				XElement el = new XElement("property",
					new XAttribute("name", info.PropName),
					new XAttribute("tag", info.PropTagID.ToString(CultureInfo.InvariantCulture)),
					new XAttribute("type", GWValues.TypeName(info.PropType)),
					new XAttribute("class", info.ClassName ?? ""));
				if (info.PropTypeMustExist == PTN.ptnMustExist)
					el.Add(new XAttribute("mustExist", "true"));
				if (!string.IsNullOrEmpty(info.PropComment))
					el.Add(new XAttribute("comment", info.PropComment));
				props.Add(el);
			}
			root.Add(props);

			XElement sys = new XElement("system");
			addUid(sys, "configsFolder", m_configsFolder);
			addUid(sys, "publicFolder", m_publicFolder);
			addUid(sys, "ldapUsers", m_ldapUsers);
			foreach (RelSystemUID rel in Enum.GetValues(typeof(RelSystemUID)))
			{
				UID uid;
				if (m_relUids.TryGetValue(rel, out uid))
					addUid(sys, rel.ToString(), uid);
			}
			root.Add(sys);

			XElement objects = new XElement("objects");
			foreach (Dictionary<int, object> values in m_objects)
				objects.Add(writeValues("object", values, true));
			root.Add(objects);

			foreach (KeyValuePair<GW602INT.ConfigType, Dictionary<int, object>> cfg in m_configs)
			{
				XElement el = writeValues("configuration", cfg.Value, false);
				el.Add(new XAttribute("type", cfg.Key.ToString()));
				root.Add(el);
			}

			XDocument doc = new XDocument();
			foreach (string comment in m_comments)
				doc.Add(new XComment(comment));
			doc.Add(root);

			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "\t";
			settings.Encoding = new UTF8Encoding(false);
			string tmp = m_path + ".tmp";
			try
			{
				using (XmlWriter w = XmlWriter.Create(tmp, settings))
					doc.Save(w);
				File.Move(tmp, m_path, true);
			}
			catch (Exception ex)
			{
				throw new GWException("Cannot write the database '" + m_path + "': " + ex.Message);
			}
			m_fileTime = File.GetLastWriteTimeUtc(m_path);
		}

		private static void addUid(XElement el, string name, UID uid)
		{
			if ((object)uid != null)
				el.Add(new XAttribute(name, uid.ToString()));
		}

		private XElement writeValues(string name, Dictionary<int, object> values, bool bObject)
		{
			XElement el = new XElement(name);
			List<int> tags = new List<int>(values.Keys);
			tags.Sort();
			if (bObject)
			{
				int[] attrTags = new int[] { GWObjectDataClass.eProperty.UID, GWObjectDataClass.eProperty.DataClass,
					GWObjectDataClass.eProperty.PrimeParent, (int)PropertyNameTags.ptName };
				string[] attrNames = new string[] { "uid", "class", "parent", "name" };
				for (int i = 0; i < attrTags.Length; i++)
				{
					object value;
					if (values.TryGetValue(attrTags[i], out value) && value != null && !(value is Array))
					{
						el.Add(new XAttribute(attrNames[i], GWValues.ToXml(value)));
						tags.Remove(attrTags[i]);
					}
				}
			}
			foreach (int tag in tags)
			{
				object value = values[tag];
				if (value == null)
					continue;
				PropertyInfo info = PropertyByTag(tag);
				XElement prop;
				if (info != null && GWValues.ClrType(info.PropType) == value.GetType() && isXmlName(info.PropName))
					prop = new XElement(info.PropName);
				else
					prop = new XElement("p", new XAttribute("tag", tag.ToString(CultureInfo.InvariantCulture)),
						new XAttribute("type", GWValues.TypeName(GWValues.TypeOf(value))));
				Array arr = value as Array;
				if (arr != null)
				{
					foreach (object item in arr)
						prop.Add(new XElement("v", GWValues.ToXml(item)));
				}
				else
					prop.Add(GWValues.ToXml(value));
				el.Add(prop);
			}
			return el;
		}

		private static bool isXmlName(string name)
		{
			try
			{
				XmlConvert.VerifyName(name);
				return name != "p";
			}
			catch (XmlException)
			{
				return false;
			}
		}

		#endregion
	}
}
