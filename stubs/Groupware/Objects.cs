// Part of the stand-in for the GW602 Groupware client library (the real one cannot be had):
// the objects of the database and the .NET types that implement their classes.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;

namespace Dalvavia.Groupware
{
	/// <summary>
	/// An object of the database. Values set on it are kept aside until CommitWrite stores them.
	/// </summary>
	public abstract class GWObjectBase
	{
		internal GWSession m_session;
		internal UID m_uid;
		/// <summary>
		/// the stored values, null for a new object
		/// </summary>
		internal Dictionary<int, object> m_stored;
		/// <summary>
		/// values set and not committed yet (null: remove the value)
		/// </summary>
		internal Dictionary<int, object> m_pending = new Dictionary<int, object>();

		/// <summary>
		/// the object of the UID; a new object (of the class, or of the class that the runtime type
		/// implements) when there is none
		/// </summary>
		internal GWObjectBase(GWSession ses, UID uid, string className)
		{
			if (ses == null)
				throw new GWException("No session");
			m_session = ses;
			m_uid = uid;
			lock (ses.Store)
				m_stored = ses.Store.Find(uid);
			if (m_stored == null)
			{
				if (className == null)
					className = GWObjectTypes.ImplementedClass(GetType());
				if (className != null)
					m_pending[GWObjectDataClass.eProperty.DataClass] = className;
			}
		}

		public UID UID { get { return m_uid; } }

		/// <summary>
		/// the class of the object
		/// </summary>
		public string DataClassName { get { return GetProperty(GWObjectDataClass.eProperty.DataClass).String; } }

		/// <summary>
		/// the name of the object (tag 2)
		/// </summary>
		public string Name
		{
			get { return GetProperty((int)PropertyNameTags.ptName).String; }
			set { SetProperty((int)PropertyNameTags.ptName, new PropertyValue(value)); }
		}

		/// <summary>
		/// the current stored values (the store may have been read again since)
		/// </summary>
		internal Dictionary<int, object> current()
		{
			if (m_stored == null)
				return null;
			return m_session.Store.Find(m_uid) ?? m_stored;
		}

		/// <summary>
		/// the value of the tag, an empty value when the object lacks it
		/// </summary>
		public PropertyValue GetProperty(int tag)
		{
			if (tag == GWObjectDataClass.eProperty.UID)
				return new PropertyValue(m_uid);
			lock (m_session.Store)
			{
				object value;
				if (!m_pending.TryGetValue(tag, out value))
				{
					Dictionary<int, object> values = current();
					if (values != null)
						values.TryGetValue(tag, out value);
				}
				return new PropertyValue(GWValues.Copy(value));
			}
		}

		/// <summary>
		/// set the value of the tag (an empty value removes it); the catalogue's type of the tag is kept
		/// </summary>
		public void SetProperty(int tag, PropertyValue value)
		{
			if (tag == GWObjectDataClass.eProperty.UID)
				throw new GWException("The UID of an object can't be set");
			object v = value == null ? null : value.Untyped;
			if (GWValues.IsEmpty(v))
				v = null;
			lock (m_session.Store)
				m_pending[tag] = m_session.Store.Coerce(tag, GWValues.Copy(v));
		}

		public void SetProperties(Property[] props)
		{
			foreach (Property prop in props)
				SetProperty(prop.Tag, prop.Value);
		}
	}

	/// <summary>
	/// An object of the database, read and written.
	/// </summary>
	public class GWObject : GWObjectBase
	{
		/// <summary>
		/// the object of the UID; when the database has none, a new object (IsNewObject)
		/// </summary>
		public GWObject(GWSession ses, UID uid) :
			base(ses, uid, null)
		{
		}

		/// <summary>
		/// a new object of the class that the runtime type implements (its ImplementDataClass)
		/// </summary>
		protected GWObject(GWSession ses) :
			base(ses, null, null)
		{
			if (DataClassName == null)
				throw new GWException(GetType().Name + " implements no class");
		}

		/// <summary>
		/// a new object of the class
		/// </summary>
		internal GWObject(GWSession ses, string className) :
			base(ses, null, className)
		{
		}

		public GWSession Session { get { return m_session; } }

		public bool IsNewObject { get { return m_stored == null; } }

		public string ClassName { get { return DataClassName; } }

		/// <summary>
		/// the folder holding the object (tag 8)
		/// </summary>
		public UID ParentFolder
		{
			get { return GetProperty(GWObjectDataClass.eProperty.PrimeParent).UID; }
			set { SetProperty(GWObjectDataClass.eProperty.PrimeParent, new PropertyValue(value)); }
		}

		/// <summary>
		/// start changing the object (the stand-in needs nothing here)
		/// </summary>
		public void BeginWrite()
		{
		}

		/// <summary>
		/// store the values set (a new object gets its UID now) and write the database
		/// </summary>
		public void CommitWrite()
		{
			GWStore store = m_session.Store;
			lock (store)
			{
				beforeCommit();
				Dictionary<int, object> values;
				bool bNew = m_stored == null;
				if (bNew)
				{
					if ((object)m_uid == null || m_uid == GW602INT.NullUID || store.Find(m_uid) != null)
						m_uid = store.NewUID();
					values = new Dictionary<int, object>();
					values[GWObjectDataClass.eProperty.UID] = m_uid;
				}
				else
				{
					values = store.Find(m_uid);
					if (values == null)
						throw new GWObjectException("Object " + m_uid + " no longer exists");
				}
				foreach (KeyValuePair<int, object> pending in m_pending)
				{
					if (pending.Value == null)
						values.Remove(pending.Key);
					else
						values[pending.Key] = pending.Value;
				}
				if (bNew)
					store.Add(values);
				m_stored = values;
				m_pending.Clear();
				store.Save();
			}
		}

		/// <summary>
		/// put what the type keeps aside into the values before they are stored
		/// </summary>
		internal virtual void beforeCommit()
		{
		}
	}

	/// <summary>
	/// A folder.
	/// </summary>
	public class GWFolder : GWObject
	{
		public const string ImplementDataClass = "GW.FOLDER";

		public GWFolder(GWSession ses) :
			base(ses)
		{
		}

		public GWFolder(GWSession ses, UID uid) :
			base(ses, uid)
		{
		}
	}

	/// <summary>
	/// A user account (login tag 20, password tag 21).
	/// </summary>
	public class GWAccount : GWObject
	{
		public const string ImplementDataClass = "GW.ACCOUNT";
		internal const int TagPassword = 21;

		public GWAccount(GWSession ses, UID uid) :
			base(ses, uid)
		{
		}
	}

	/// <summary>
	/// A group of accounts (members tag 60).
	/// </summary>
	public class GWGroup : GWObject
	{
		public const string ImplementDataClass = "GW.GROUP";
		internal const int TagMembers = 60;

		public GWGroup(GWSession ses, UID uid) :
			base(ses, uid)
		{
		}

		public MemberStruct[] Members
		{
			get
			{
				UID[] uids = GetProperty(TagMembers).MVUID ?? new UID[0];
				MemberStruct[] members = new MemberStruct[uids.Length];
				for (int i = 0; i < uids.Length; i++)
					members[i] = new MemberStruct(uids[i]);
				return members;
			}
		}
	}

	/// <summary>
	/// A member of a group.
	/// </summary>
	public struct MemberStruct
	{
		internal MemberStruct(UID member)
		{
			Member = member;
		}

		public UID Member { get; private set; }
	}

	/// <summary>
	/// A certificate as the database keeps it (the stand-in keeps the DER bytes themselves).
	/// </summary>
	public class GWX509Certificate
	{
		private X509Certificate m_cert;

		public GWX509Certificate(byte[] data)
		{
			m_cert = X509CertificateLoader.LoadCertificate(data);
		}

		public X509Certificate PureCertificate { get { return m_cert; } }
	}

	/// <summary>
	/// The .NET types that implement classes: types deriving GWObjectBase that declare a static string
	/// ImplementDataClass, in the loaded assemblies.
	/// </summary>
	internal static class GWObjectTypes
	{
		private static readonly object s_lock = new object();
		private static Dictionary<string, Type> s_types;
		private static int s_nAssemblies = -1;

		/// <summary>
		/// the class the type (or its nearest base) implements, null when none
		/// </summary>
		internal static string ImplementedClass(Type t)
		{
			for (; t != null && t != typeof(GWObjectBase); t = t.BaseType)
			{
				string cls = declaredClass(t);
				if (cls != null)
					return cls;
			}
			return null;
		}

		private static string declaredClass(Type t)
		{
			FieldInfo f = t.GetField("ImplementDataClass",
				BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
			if (f == null || f.FieldType != typeof(string))
				return null;
			return (string)f.GetValue(null);
		}

		/// <summary>
		/// the object of the UID as the type implementing the class (GWObject when none does)
		/// </summary>
		internal static GWObjectBase Create(string cls, GWSession ses, UID uid)
		{
			Type type = find(cls);
			Type[] sig = new Type[] { typeof(GWSession), typeof(UID) };
			ConstructorInfo ctor = type == null ? null
				: type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, sig, null);
			if (ctor == null)
				return new GWObject(ses, uid);
			try
			{
				return (GWObjectBase)ctor.Invoke(new object[] { ses, uid });
			}
			catch (TargetInvocationException ex)
			{
				ExceptionDispatchInfo.Capture(ex.InnerException ?? ex).Throw();
				throw;
			}
		}

		private static Type find(string cls)
		{
			if (cls == null)
				return null;
			lock (s_lock)
			{
				Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
				if (s_types == null || assemblies.Length != s_nAssemblies)
				{
					s_types = new Dictionary<string, Type>();
					s_nAssemblies = assemblies.Length;
					Assembly mine = typeof(GWObjectBase).Assembly;
					foreach (Assembly asm in assemblies)
					{
						if (asm == mine || refersTo(asm, mine.GetName().Name))
							addTypes(asm);
					}
				}
				Type type;
				s_types.TryGetValue(cls, out type);
				return type;
			}
		}

		private static bool refersTo(Assembly asm, string name)
		{
			try
			{
				foreach (AssemblyName refName in asm.GetReferencedAssemblies())
				{
					if (refName.Name == name)
						return true;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		private static void addTypes(Assembly asm)
		{
			Type[] types;
			try
			{
				types = asm.GetTypes();
			}
			catch (ReflectionTypeLoadException ex)
			{
				types = ex.Types;
			}
			foreach (Type t in types)
			{
				if (t == null || !t.IsClass || t.IsAbstract || !typeof(GWObjectBase).IsAssignableFrom(t))
					continue;
				string cls = declaredClass(t);
				if (cls != null && !s_types.ContainsKey(cls))
					s_types[cls] = t;
			}
		}
	}
}
