/*
 * Generates slapd schema text for Groupware data. ldapCfgAttributeType keeps a fixed table of base
 * attribute types with matching rules and syntax, and builds derived attribute types from
 * Groupware properties that point to a base type through SUP. ldapCfgObjectClass turns a Groupware
 * class into an objectClass whose SUP is its parent in the gwClassName hierarchy. Callers fill its
 * MUST and MAY lists with attribute types, and ToString on each object produces the schema text.
 * Each class draws OIDs from its own static counter, so every new instance takes the next number
 * in the process.
 */
using System;
using System.Collections;
using Dalvavia.Groupware;

namespace Dalvavia.Ldap
{
	// kind	::= 'ABSTRACT' | 'STRUCTURAL' | 'AUXILIARY'
	#region ldap schema clasess and asssignments
	public class ldapCfgAttributeType
	{
		public enum eUsage
		{
			userApplications,
			directoryOperation,
			distributedOperation,
			dSAOperation
		}

		/// <summary>
		/// The member names double as the NAME of the base attribute types, so a derived type can
		/// refer to its base in SUP through ToString.
		/// </summary>
		public enum eSubAttr
		{
		gwTypeUndefined,
		gwTypeString,
		gwTypeMVString,
		gwTypeInteger,
		gwTypeDistinguishedName,
		gwTypeNumericString,
		gwTypeBinary,
		gwTypeBitString,
		gwTypeBoolean,
		gwTypeCertificate,
		gwTypeCertificateList,
		gwTypeGeneralizedTime,
		}
		
		public ldapCfgAttributeType(string oid, string name, string desc, 
			bool obsolote, string equality, string ordering, string substr, string syntax, bool singleValue) :
			this(oid, name, desc, obsolote, equality, ordering, 
			substr, syntax, singleValue, false, eUsage.userApplications)
		{}

		public ldapCfgAttributeType(string oid, string name, string desc, 
			bool obsolote, string equality, string ordering, string substr, string syntax, bool singleValue,
			bool collective, eUsage usage)
		{
			m_oid = oid;
			m_name = name;
			try
			{
				// Base types are named after eSubAttr members, so parsing the name recovers their
				// kind for getBaseType. A name that is not a member leaves m_sup at
				// gwTypeUndefined, because the exception is swallowed.
				m_sup = (eSubAttr)Enum.Parse(typeof(eSubAttr), name);
			}
			catch (Exception)
			{
				
			}
			m_desc = desc;
			m_obsolote = obsolote;
			m_equality = equality;
			m_ordering = ordering;
			m_substr = substr;
			m_syntax = syntax;
			m_singleValue = singleValue;
			m_collective = collective;
			m_usage = usage;
			// With m_base set, ToString writes the matching rules and syntax instead of SUP.
			m_userMod = true;
			m_base = true;
		}

		/// <summary>
		/// Derived types take OIDs under branch 2 and have no matching rules of their own; they
		/// inherit through SUP.
		/// </summary>
		public ldapCfgAttributeType(PropertyInfo propInfo)
		{
			m_oid = newOid(2);
			m_name= gwClassName.capitalizeName(propInfo.PropName, '_');
			m_desc = propInfo.PropComment;
			m_base = false;
			m_userMod = true;
			
			// If bit 0x1000 of the type value is set, the property becomes gwTypeMVString whatever
			// its other bits. Otherwise the switch maps it, and any type not listed falls to
			// gwTypeString.
			if ((((int)propInfo.PropType) & 0x1000) == 0x1000)
			{
				m_sup = eSubAttr.gwTypeMVString;
			}
			else
				switch (propInfo.PropType)
				{
					case PropertyType.GW_TYPE_ASCIIZ:m_sup = eSubAttr.gwTypeString;break;
					case PropertyType.GW_TYPE_BINARY:m_sup = eSubAttr.gwTypeBinary;break;
					case PropertyType.GW_TYPE_BOOLEAN:m_sup = eSubAttr.gwTypeBoolean;break;
					case PropertyType.GW_TYPE_BYTE:m_sup = eSubAttr.gwTypeString;break;
					case PropertyType.GW_TYPE_CHAR:m_sup = eSubAttr.gwTypeString;break;
					case PropertyType.GW_TYPE_DATE:m_sup = eSubAttr.gwTypeGeneralizedTime;break;
					case PropertyType.GW_TYPE_DOUBLE:m_sup = eSubAttr.gwTypeString;break;
					case PropertyType.GW_TYPE_DWORD:m_sup = eSubAttr.gwTypeInteger;break;
					case PropertyType.GW_TYPE_INT:m_sup = eSubAttr.gwTypeInteger;break;
					case PropertyType.GW_TYPE_OID:m_sup = eSubAttr.gwTypeString;break;
					case PropertyType.GW_TYPE_RTF:m_sup = eSubAttr.gwTypeString;break;
					case PropertyType.GW_TYPE_SHORT:m_sup = eSubAttr.gwTypeString;break;
					case PropertyType.GW_TYPE_TIME:m_sup = eSubAttr.gwTypeString;break;
					default:
						m_sup = eSubAttr.gwTypeString;break;
				}

			// The single-value flag comes from the matching table entry. GW_TYPE_INT maps to
			// gwTypeInteger and is single-valued, while GW_TYPE_ASCIIZ maps to gwTypeString and is
			// multi-valued.
			ldapCfgAttributeType baseType = getBaseType(m_sup);
			if (baseType != null)
				m_singleValue = baseType.SingleValue;
		}

		/// <summary>
		/// Increments the shared counter, then formats it: with the counter at 4 and b = 2, the
		/// result is "2.5.4.31.1.2.5".
		/// </summary>
		public static string newOid(int b)
		{
			nOidCounter++;
			return "2.5.4.31.1." + b.ToString() + "." + nOidCounter.ToString();
		}

		/// <summary>
		/// Static initializers run in textual order, so these eleven entries take counters 1 to 11
		/// under branch 1 before the next field resets the counter to 0. Derived types therefore
		/// start again at 2.5.4.31.1.2.1, and the branch digit keeps the two ranges apart.
		/// </summary>
		public static ldapCfgAttributeType[] baseAttributeTypes = 
			new ldapCfgAttributeType[] {
										   new ldapCfgAttributeType(newOid(1), eSubAttr.gwTypeBinary.ToString(), null,
										   false, null, null, null, "1.3.6.1.4.1.1466.115.121.1.5", true),
										   new ldapCfgAttributeType(newOid(1), "m", null,
										   false, "caseExactMatch", null, "caseExactSubstringsMatch", "1.3.6.1.4.1.1466.115.121.1.15", true),
										   new ldapCfgAttributeType(newOid(1), eSubAttr.gwTypeBoolean.ToString(), null,
										   false, "booleanMatch", null, null, "1.3.6.1.4.1.1466.115.121.1.7", true),
										   new ldapCfgAttributeType(newOid(1), eSubAttr.gwTypeCertificate.ToString(), null,
										   false, null, null, null, "1.3.6.1.4.1.1466.115.121.1.8", true),
										   new ldapCfgAttributeType(newOid(1), eSubAttr.gwTypeCertificateList.ToString(), null,
										   false, null, null, null, "1.3.6.1.4.1.1466.115.121.1.9", false),
										   new ldapCfgAttributeType(newOid(1), eSubAttr.gwTypeDistinguishedName.ToString(), null,
										   false, "distinguishedNameMatch", null, null, "1.3.6.1.4.1.1466.115.121.1.12", true),
										   new ldapCfgAttributeType(newOid(1), eSubAttr.gwTypeNumericString.ToString(), null,
										   false, "numericStringMatch", null, "numericStringSubstringsMatch", "1.3.6.1.4.1.1466.115.121.1.36", true),
										   new ldapCfgAttributeType(newOid(1), eSubAttr.gwTypeInteger.ToString(), null,
										   false, "integerMatch", "integerOrderingMatch", null, "1.3.6.1.4.1.1466.115.121.1.27", true),
										   new ldapCfgAttributeType(newOid(1), eSubAttr.gwTypeMVString.ToString(), null,
										   false, "caseExactMatch", null, "caseExactSubstringsMatch", "1.3.6.1.4.1.1466.115.121.1.15", false),
										   new ldapCfgAttributeType(newOid(1), eSubAttr.gwTypeString.ToString(), null,
										   false, "caseExactMatch", null, "caseExactSubstringsMatch", "1.3.6.1.4.1.1466.115.121.1.15", false),
										   new ldapCfgAttributeType(newOid(1), eSubAttr.gwTypeGeneralizedTime.ToString(), null,
										   false, "generalizedTimeMatch", "generalizedTimeOrderingMatch", null, "1.3.6.1.4.1.1466.115.121.1.24", true)
									   };
		private static int nOidCounter = 0;

		private eSubAttr	m_sup;
		private string		m_name;
		private string		m_desc;
		private string		m_oid;
		private bool		m_obsolote;
		private bool		m_singleValue;
		private bool		m_collective;
		private bool		m_userMod;
		private string		m_equality;
		private string		m_substr;
		private string		m_ordering;
		private string		m_syntax;
		private eUsage		m_usage;
		private bool		m_base;

		/// <summary>
		/// A linear search that returns the first base type of that kind, or null if there is none.
		/// </summary>
		public static ldapCfgAttributeType getBaseType(eSubAttr eSup)
		{
			foreach (ldapCfgAttributeType attrType in baseAttributeTypes)
				if (attrType.m_sup == eSup)
					return attrType;
			return null;
		}

		public bool SingleValue	{	get{return m_singleValue;}			}

		/// <summary>
		/// A derived type writes only SUP with the enum name, which equals the NAME of one base
		/// entry in the table. USAGE is written only when it is not userApplications.
		/// </summary>
		public override string ToString()
		{
			string str = "attributeType ( "+m_oid+" NAME '"+m_name+"'\n\t";
			if (m_desc != null) str += " DESC '" + m_desc + "'\n\t";
			if (m_obsolote) str += " OBSOLOTE";
			if (m_base)
			{
				if (m_equality != null) str += " EQUALITY " + m_equality + "\n\t";
				if (m_ordering != null) str += " ORDERING " + m_ordering + "\n\t";
				if (m_substr != null) str += " SUBSTR " + m_substr + "\n\t";
				if (m_syntax != null) str += " SYNTAX " + m_syntax + "\n\t";
			}
			else
				str += " SUP " + m_sup.ToString() + "\n\t";

			if (m_singleValue) str += " SINGLE-VALUE";
			if (m_collective) str += " COLLECTIVE";
			if (!m_userMod) str += " NO-USER-MODIFICATION";
			if (m_usage != eUsage.userApplications)
				str += " USAGE " + m_usage + "\n\t";
			
			str += " ) \n\n\n";
			return str;
		}

		public string Name	{get {return m_name;}}
	}

	public class ldapCfgObjectClass
	{
		public enum eKind
		{
			STRUCTURAL,
			ABSTRACT,
			AUXILIARY,
		}

		/// <summary>
		/// NAME and SUP come from gwClassName: class "A.B" gives NAME 'A-B' and SUP 'A', and a
		/// one-part class gets SUP 'top'. DESC keeps the Groupware name unchanged.
		/// </summary>
		public ldapCfgObjectClass(ClassInfo clInfo)
		{
			m_className = new gwClassName(clInfo.ClassName);
			m_name = m_className.LdapClassName;
			m_sup = m_className.LdapParentClassName;
			m_desc = clInfo.ClassName;
			m_obsolote = false;
			m_oid = newOid();
			m_mustAttrs = new ArrayList();
			m_mayAttrs = new ArrayList();
			m_kind = eKind.STRUCTURAL;
		}

		/// <summary>
		/// Uses a counter separate from the attribute types, appended to the fixed base; the first
		/// call gives the base followed by ".1".
		/// </summary>
		public static string newOid()
		{
			nOidCounter++;
			return generateOidBase + "." + nOidCounter.ToString();
		}

		/// <summary>
		/// These are the live lists, not copies. addAttr casts each entry to ldapCfgAttributeType,
		/// so an element of any other type throws there.
		/// </summary>
		public ArrayList MustAttrs	{get {return m_mustAttrs;}}
		public ArrayList MayAttrs	{get {return m_mayAttrs;}}

		public override string ToString()
		{
			string str = "objectClass ( "+m_oid+"\n\tNAME '"+m_name+"'\n\t";
			if (m_desc != null) str += "DESC '" + m_desc + "'\n\t";
			if (m_obsolote) str += " OBSOLOTE\n\t";
			if (m_sup != null) str += "SUP '" + m_sup + "'\n\t";
			str += m_kind + "\n\t";
			
			addAttr(m_mustAttrs, "MUST", ref str);
			addAttr(m_mayAttrs, "MAY", ref str);
			
			str += " ) \n\n\n";
			return str;
		}

		public gwClassName ClassNameInfo	{get{return m_className;}}

		/// <summary>
		/// Writes nothing for a null or empty list. Names are joined with " $ ", and a line break
		/// follows the separator after positions 0, 5, 10 and so on; for a, b, c the result is
		/// "MUST ( a $ \n\t\tb $ c )".
		/// </summary>
		private void addAttr(ArrayList attrs, string AttrType, ref string retStr)
		{
			if (attrs != null && attrs.Count > 0)
			{
				retStr = retStr+AttrType+" ( ";
				int i=0;
				foreach (ldapCfgAttributeType attr in attrs)
				{
					retStr = retStr+attr.Name;
					if (i != attrs.Count-1)
					{
						retStr = retStr + " $ ";
						if ((i % 5) == 0)
							retStr += "\n\t\t";
					}
					i++;
				}
				retStr = retStr+" )\n\t";
			}
		}

		private static int nOidCounter = 0;
		static string	generateOidBase = "1.3.6.1.4.1.4203.666.1.100.1";

		string m_sup;
		string				m_name;
		string				m_desc;
		bool				m_obsolote;
		string				m_oid;
		eKind				m_kind;
		ArrayList			m_mustAttrs;
		ArrayList			m_mayAttrs;
		gwClassName			m_className;
	}
	#endregion
}
