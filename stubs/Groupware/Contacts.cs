// Part of the stand-in for the GW602 Groupware client library (the real one cannot be had):
// distribution lists of the contacts.
using System.Collections;
using System.Collections.Generic;

namespace Dalvavia.Groupware.Contacts
{
	/// <summary>
	/// A distribution list. Its members are kept in tag 61 as strings "reference|email|display name"
	/// (reference: the UID of a contact or of another list, empty for a plain address).
	/// </summary>
	public class GWDistributionList : GWObject
	{
		public const string ImplementDataClass = "GW.DISTLIST";
		internal const int TagMembers = 61;

		private GWDistributionListMembers m_members;

		public GWDistributionList(GWSession ses, UID uid) :
			base(ses, uid)
		{
		}

		/// <summary>
		/// the members of the list, stored by CommitWrite
		/// </summary>
		public GWDistributionListMembers Members
		{
			get
			{
				if (m_members == null)
				{
					m_members = new GWDistributionListMembers(this);
					m_members.Load();
				}
				return m_members;
			}
		}

		/// <summary>
		/// the members with the lists among them replaced by their members, recursively; a list met
		/// again is left out
		/// </summary>
		public GWDistributionListMembers Expand()
		{
			GWDistributionListMembers res = new GWDistributionListMembers(null);
			HashSet<UID> visited = new HashSet<UID>();
			if ((object)UID != null)
				visited.Add(UID);
			expandInto(Members, res, visited);
			return res;
		}

		private void expandInto(GWDistributionListMembers members, GWDistributionListMembers res, HashSet<UID> visited)
		{
			foreach (GWDistributionListMember mem in members)
			{
				UID r = mem.ContactReference;
				if ((object)r != null && r != GW602INT.NullUID && isList(r))
				{
					if (visited.Add(r))
						expandInto(new GWDistributionList(Session, r).Members, res, visited);
				}
				else
				{
					GWDistributionListMember copy = new GWDistributionListMember();
					copy.ContactReference = mem.ContactReference;
					copy.EmailAddress = mem.EmailAddress;
					copy.DisplayName = mem.DisplayName;
					res.Add(copy);
				}
			}
		}

		private bool isList(UID uid)
		{
			lock (Session.Store)
			{
				Dictionary<int, object> values = Session.Store.Find(uid);
				object cls;
				return values != null && values.TryGetValue(GWObjectDataClass.eProperty.DataClass, out cls)
					&& cls as string == ImplementDataClass;
			}
		}

		internal override void beforeCommit()
		{
			if (m_members == null)
				return;
			string[] vals = new string[m_members.Count];
			int i = 0;
			foreach (GWDistributionListMember mem in m_members)
				vals[i++] = mem.Encode();
			PropertyValue val = new PropertyValue();
			val.MVString = vals;
			SetProperty(TagMembers, val);
		}
	}

	/// <summary>
	/// The members of a distribution list.
	/// </summary>
	public class GWDistributionListMembers : IEnumerable
	{
		private GWDistributionList m_list;
		private List<GWDistributionListMember> m_items = new List<GWDistributionListMember>();

		internal GWDistributionListMembers(GWDistributionList list)
		{
			m_list = list;
		}

		/// <summary>
		/// read the members of the list again
		/// </summary>
		public void Load()
		{
			if (m_list == null)
				return;
			m_items.Clear();
			string[] vals = m_list.GetProperty(GWDistributionList.TagMembers).MVString;
			if (vals == null)
				return;
			foreach (string val in vals)
				m_items.Add(GWDistributionListMember.Decode(val));
		}

		public void Add(GWDistributionListMember member)
		{
			m_items.Add(member);
		}

		public void RemoveAt(int index)
		{
			m_items.RemoveAt(index);
		}

		public int Count { get { return m_items.Count; } }

		public IEnumerator GetEnumerator()
		{
			return m_items.GetEnumerator();
		}
	}

	/// <summary>
	/// A member of a distribution list: an address, a contact or another list.
	/// </summary>
	public class GWDistributionListMember
	{
		public GWDistributionListMember()
		{
			ContactReference = GW602INT.NullUID;
		}

		public string EmailAddress { get; set; }

		public string DisplayName { get; set; }

		/// <summary>
		/// the contact or list the member stands for, NullUID for a plain address
		/// </summary>
		public UID ContactReference { get; set; }

		internal string Encode()
		{
			string r = (object)ContactReference == null || ContactReference == GW602INT.NullUID ? "" : ContactReference.ToString();
			return r + "|" + (EmailAddress ?? "") + "|" + (DisplayName ?? "");
		}

		internal static GWDistributionListMember Decode(string val)
		{
			string[] parts = val.Split(new char[] { '|' }, 3);
			GWDistributionListMember mem = new GWDistributionListMember();
			if (parts[0].Trim().Length > 0)
				mem.ContactReference = (UID)parts[0];
			mem.EmailAddress = parts.Length > 1 ? parts[1] : "";
			mem.DisplayName = parts.Length > 2 ? parts[2] : "";
			return mem;
		}
	}
}
