using System.Collections;
using System.Xml.Serialization;
using Dalvavia.Groupware;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Represents an gwClass mapped to an LDAP class.
	/// </summary>
	public class gwClass
	{
		private	string				m_viewName;
		private	string				m_name;
		private	ArrayList			m_rdns;
		private	ArrayList			m_parentClassViews;
		private	ArrayList			m_parentClassViewNames;

		/// <summary>
		/// All three lists start empty, so serialization and ToString can enumerate them before
		/// anything is added.
		/// </summary>
		internal	gwClass()
		{
			m_rdns = new ArrayList();
			m_parentClassViews = new ArrayList();
			m_parentClassViewNames = new ArrayList();
		}

		/// <summary>
		/// Creates a new class with the given name.
		/// </summary>
		/// <param name="name">Groupware class name.</param>
		public gwClass(string name) : this()
		{
			m_name = name;
		}

		/// <summary>
		/// Creates a new class with the given name and viewName.
		/// </summary>
		/// <param name="name">Groupware class name.</param>
		/// <param name="viewName">Class view name.</param>
		public gwClass(string name, string viewName) : this(name)
		{
			// The view name is separate from Name; Create uses only Name, and ToString shows both.
			m_viewName = viewName;
		}

		/// <summary>
		/// Gets or sets Groupware class name.
		/// </summary>
		[XmlAttribute("name")]
		public	string		Name
		{
			get	{ return m_name; }
			set	{ m_name = value; }
		}

		/// <summary>
		/// Gets an ArrayList object containing Attribute names
		/// to compose ldap object RDNs in case of Ldap server request.
		/// </summary>
		[XmlArray("rdns")]
		[XmlArrayItem("rdn", typeof(string))]
		public	ArrayList	RDNs
		{
			get	{ return m_rdns; }
			set	{ m_rdns = value; }
		}

		/// <summary>
		/// Returns the array of objects mapped to the class as parents.
		/// </summary>
		[XmlIgnore]
		public	ArrayList	ParentClassViews { get { return m_parentClassViews; } }

		/// <summary>
		/// Gets or sets the ArrayList of parent class som on.
		/// </summary>
		[XmlArray("parentClassViews")]
		[XmlArrayItem("parentClassViewName", typeof(string))]
		public	ArrayList	ParentClassViewNames
		{
			get	{ return m_parentClassViewNames; }
			set	{ m_parentClassViewNames = value; }
		}

		/// <summary>
		/// Creates a new Groupware interface object of this class.
		/// </summary>
		/// <param name="s">Groupware interface session object to create object with.</param>
		/// <returns>New Groupware interface object of the class specified.</returns>
		public GWObject Create(GWSession s)
		{
			// The object is created from the class name, not the view name.
			return s.CreateObject(m_name);
		}

		/// <summary>
		/// Returns the string representation of the class object.
		/// </summary>
		public override string ToString()
		{
			// One header line, then one line per RDN attribute and one per parent view.
			string s = "gwClassMapped: " + Name + " View: " + ViewName + "\n";
			foreach (string rdn in m_rdns)
				s += " rdnAttr: " + rdn + "\n";
			foreach (gwClassMapped mapped in m_parentClassViews)
				s += " parentView: " + mapped.ViewName + "\n";
			return s;
		}

		/// <summary>
		/// Gets groupware view name for mapped object for browsing and searching.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute("viewName")]
		public	string	ViewName
		{
			get	{ return m_viewName; }
			set	{ m_viewName = value; }
		}
	}
}
