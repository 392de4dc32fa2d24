// Part of the stand-in for the GW602 Groupware client library (the real one cannot be had):
// sessions on a database file, selecting, reading, creating and deleting its objects.
using System;
using System.Collections.Generic;

namespace Dalvavia.Groupware
{
	/// <summary>
	/// A session on a Groupware database. The server is the path of the database file; the application and
	/// the database user and password are not checked. An empty user opens a session with no account.
	/// </summary>
	public class GWSession
	{
		private GWStore m_store;
		private string m_accountName;
		private GWSystemUIDs m_systemUids;

		public GWSession(string server, string app, string user, string pwd) :
			this(server, null, null, app, user, pwd)
		{
		}

		public GWSession(string server, string dbUser, string dbPwd, string app, string user, string pwd)
		{
			m_store = GWStore.Open(server);
			m_accountName = "";
			if (!string.IsNullOrEmpty(user))
			{
				lock (m_store)
				{
					foreach (Dictionary<int, object> values in m_store.Objects)
					{
						object cls, login, password;
						values.TryGetValue(GWObjectDataClass.eProperty.DataClass, out cls);
						values.TryGetValue((int)PropertyNameTags.ptLogin, out login);
						values.TryGetValue(GWAccount.TagPassword, out password);
						if (cls is string && (string)cls == GWAccount.ImplementDataClass
							&& login is string && string.Equals((string)login, user, StringComparison.OrdinalIgnoreCase)
							&& GWValues.ToText(password) == (pwd ?? ""))
						{
							m_accountName = (string)login;
							break;
						}
					}
				}
				if (m_accountName == "")
					throw new GWException("Login failed for user '" + user + "'");
			}
			m_systemUids = new GWSystemUIDs(m_store);
		}

		internal GWStore Store { get { return m_store; } }

		/// <summary>
		/// login of the session's account, "" for a session with no account
		/// </summary>
		public string AccountName { get { return m_accountName; } }

		/// <summary>
		/// the group of the accounts that may use the LDAP server
		/// </summary>
		public UID LDAPUsersUID { get { return m_store.LdapUsers; } }

		public GWSystemUIDs SystemUIDs { get { return m_systemUids; } }

		public Row[] Select(int[] cols, BooleanExpression filter)
		{
			int total = 0;
			return Select(cols, filter, null, 0, -1, ref total);
		}

		public Row[] Select(int[] cols, BooleanExpression filter, GWSortOrder[] order)
		{
			int total = 0;
			return Select(cols, filter, order, 0, -1, ref total);
		}

		/// <summary>
		/// the objects meeting the filter in database order, count of them from offset (count -1: all);
		/// total is the number of all of them
		/// </summary>
		public Row[] Select(int[] cols, BooleanExpression filter, GWSortOrder[] order, int offset, int count, ref int total)
		{
			List<Row> rows = new List<Row>();
			lock (m_store)
			{
				foreach (Dictionary<int, object> values in m_store.Objects)
				{
					if (filter == null || filter.Match(values, m_store))
						rows.Add(new Row((UID)values[GWObjectDataClass.eProperty.UID]));
				}
			}
			total = rows.Count;
			if (offset < 0)
				offset = 0;
			if (offset > rows.Count)
				offset = rows.Count;
			int n = rows.Count - offset;
			if (count >= 0 && count < n)
				n = count;
			return rows.GetRange(offset, n).ToArray();
		}

		public GWObjectBase[] RowsToObjects(Row[] rows)
		{
			if (rows == null)
				return new GWObjectBase[0];
			GWObjectBase[] objs = new GWObjectBase[rows.Length];
			for (int i = 0; i < rows.Length; i++)
				objs[i] = GetObject(rows[i].Uid);
			return objs;
		}

		/// <summary>
		/// the object as the .NET type that implements its class (GWObject when none does)
		/// </summary>
		public GWObjectBase GetObject(UID uid)
		{
			string cls;
			lock (m_store)
			{
				Dictionary<int, object> values = m_store.Find(uid);
				if (values == null)
					throw new GWException("Object " + uid + " not found");
				object o;
				values.TryGetValue(GWObjectDataClass.eProperty.DataClass, out o);
				cls = o as string;
			}
			return GWObjectTypes.Create(cls, this, uid);
		}

		/// <summary>
		/// a new object of the class, stored by its CommitWrite
		/// </summary>
		public GWObject CreateObject(string className)
		{
			return new GWObject(this, className);
		}

		public GWConfig GetConfiguration(GW602INT.ConfigType type)
		{
			lock (m_store)
			{
				Dictionary<int, object> values = m_store.Configuration(type);
				if (values == null)
					throw new GWException("The database has no configuration " + type);
				return new GWConfig(new Dictionary<int, object>(values));
			}
		}

		/// <summary>
		/// delete the objects meeting the filter, with everything below them (the stand-in keeps no object
		/// whose parent is gone); errors is set to an empty array
		/// </summary>
		public void DeleteObjects(BooleanExpression filter, bool recursive, ref GWObjectException[] errors)
		{
			lock (m_store)
			{
				HashSet<UID> doomed = new HashSet<UID>();
				foreach (Dictionary<int, object> values in m_store.Objects)
				{
					if (filter == null || filter.Match(values, m_store))
						doomed.Add((UID)values[GWObjectDataClass.eProperty.UID]);
				}
				bool bMore = doomed.Count > 0;
				while (bMore)
				{
					bMore = false;
					foreach (Dictionary<int, object> values in m_store.Objects)
					{
						object parent;
						values.TryGetValue(GWObjectDataClass.eProperty.PrimeParent, out parent);
						if (parent is UID && doomed.Contains((UID)parent) && doomed.Add((UID)values[GWObjectDataClass.eProperty.UID]))
							bMore = true;
					}
				}
				foreach (UID uid in doomed)
					m_store.Remove(uid);
				m_store.Save();
			}
			errors = new GWObjectException[0];
		}

		public PropertyInfo[] GetPropertiesInfo()
		{
			lock (m_store)
				return m_store.Properties.ToArray();
		}

		public ClassInfo[] GetClassesInfo()
		{
			lock (m_store)
				return m_store.Classes.ToArray();
		}
	}

	/// <summary>
	/// Hands out sessions.
	/// </summary>
	public class GWSessionPool
	{
		public static GWSession GetSession(string server, string app, string user, string pwd)
		{
			return new GWSession(server, app, user, pwd);
		}

		public static GWSession GetSession(string server, string dbUser, string dbPwd, string app, string user, string pwd)
		{
			return new GWSession(server, dbUser, dbPwd, app, user, pwd);
		}
	}

	/// <summary>
	/// The system objects of the database.
	/// </summary>
	public class GWSystemUIDs
	{
		private GWStore m_store;

		internal GWSystemUIDs(GWStore store)
		{
			m_store = store;
		}

		public UID ConfigsFolderUID { get { return m_store.ConfigsFolder; } }

		public UID PublicFolderUID { get { return m_store.PublicFolder; } }

		public UID GetUID(RelSystemUID rel)
		{
			lock (m_store)
			{
				UID uid;
				if (!m_store.RelUids.TryGetValue(rel, out uid))
					throw new GWException("The database has no system object " + rel);
				return uid;
			}
		}
	}

	/// <summary>
	/// One row of a Select: the object found.
	/// </summary>
	public class Row
	{
		internal Row(UID uid)
		{
			Uid = uid;
		}

		internal UID Uid { get; private set; }
	}

	/// <summary>
	/// Sort order of a Select (the stand-in returns database order).
	/// </summary>
	public class GWSortOrder
	{
	}

	/// <summary>
	/// A configuration of the database (the admin configuration).
	/// </summary>
	public class GWConfig
	{
		private Dictionary<int, object> m_values;

		internal GWConfig(Dictionary<int, object> values)
		{
			m_values = values;
		}

		/// <summary>
		/// the values of the tags (empty values for tags it lacks)
		/// </summary>
		public Property[] GetProperties(int[] tags)
		{
			Property[] props = new Property[tags.Length];
			for (int i = 0; i < tags.Length; i++)
			{
				object value;
				m_values.TryGetValue(tags[i], out value);
				props[i].Tag = tags[i];
				props[i].Type = GWValues.TypeOf(value);
				props[i].Value = new PropertyValue(GWValues.Copy(value));
			}
			return props;
		}
	}
}
