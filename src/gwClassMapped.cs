using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using Dalvavia.Groupware;
using Dalvavia.Groupware.LdapExt;

namespace Dalvavia.Ldap
{
/// <summary>
/// Source for GW class - target for mappings ldap >> GW
/// </summary>
public class gwClassMapped: gwClass
{
	/// <summary>
	/// This is built on the first read of thisClassFilter and never reset, so it keeps the Name in
	/// effect then.
	/// </summary>
	private BooleanExpression m_cachedThisClassFilter=null;

		/// <summary>
	/// set all the derived classes to single class object
	/// </summary>
	public void createDerivedClass()
	{
		// Own RDNs take precedence. Parent RDNs are collected only when this class had none before
		// deriving.
		bool bEmptyRDNsBeforeDerive= RDNs.Count==0;
		ArrayList tmpRDNs= new ArrayList();
		ArrayList tmpMappedAttributes= new ArrayList();
		// Own attributes are listed first and the first occurrence wins, so an own mapping shadows
		// a parent's attribute with the same name. Parents follow ParentClassViews order.
		tmpMappedAttributes.AddRange(MappedAttributes);
		if (!bEmptyRDNsBeforeDerive)
		{
			tmpRDNs.AddRange(RDNs);
		}
		foreach(gwClassMapped mtmp in ParentClassViews)
		{
			if (bEmptyRDNsBeforeDerive) tmpRDNs.AddRange(mtmp.RDNs);
			tmpMappedAttributes.AddRange(mtmp.MappedAttributes);
		}
		// rebuild list of attributes - later versions = eleminating
		// of same attributes
		MappedAttributes.Clear();
		foreach(ldapAttributeMapped attrtmp in tmpMappedAttributes)
		{
			bool bAdd=true;
			foreach(ldapAttributeMapped attrtmpInN in MappedAttributes)
			{
				if (attrtmpInN==attrtmp) // is the same object?
				{
					bAdd=false;
					break;
				}
				// This comparison is case-sensitive, while getMappedAttribute(string) ignores
				// case.
				if(attrtmpInN.Name==attrtmp.Name) // isnt equal attribute ?
				{
					bAdd=false; 
					break;
				}
			}
			if (bAdd) MappedAttributes.Add(attrtmp);
		}
		// The order is kept and repeats are dropped. For example, [cn, uid, cn] becomes [cn, uid].
		RDNs.Clear();
		foreach(string stmp in tmpRDNs)
		{
			if (!RDNs.Contains(stmp)) RDNs.Add(stmp);
		}
	}

	/// <summary>
	/// find mapped attribute avalue by its name
	/// </summary>
	/// <param name="ldapAttribName">ldap name of the attribute</param>
	/// <returns>attribute value or null</returns>
	public ldapAttributeMapped getMappedAttribute( string ldapAttribName)
	{
		// The name match ignores case and the first hit in list order wins. The list stays empty
		// until initMappings fills it, so lookups return null before that.
		foreach(ldapAttributeMapped attrmtmp in m_mappedAttributes)
		{
			if(String.Compare(attrmtmp.Name, ldapAttribName,true)==0) return attrmtmp;
		}
		return null;
	}
	
	/// <summary>
	/// find mapped attribute value by its name and optional subtype
	/// </summary>
	/// <param name="attrDesc">attribute desc - name+subtype</param>
	/// <returns>attribute value or null</returns>
	public ldapAttributeMapped getMappedAttribute(ldapAttributeDescription attrDesc)
	{
		foreach(ldapAttributeMapped attrmtmp in m_mappedAttributes)
		{
			if(attrmtmp.AttributeDescription.CompareTo(attrDesc)==0) return attrmtmp;
		}
		return null;
	}
	private void renewCachedClassFilter()
	{
		if (m_cachedThisClassFilter==null)
			m_cachedThisClassFilter= new Eq((int)PropertyNameTags.ptClass,Name);
	}
	/// <summary>
	/// build and generate filter with class comparison 
	/// </summary>
	public BooleanExpression thisClassFilter
	{
		get
		{	
			renewCachedClassFilter();
			return m_cachedThisClassFilter;
		}	 
	}

	/// <summary>
	/// create and generate filter with rdn fields
	/// </summary>
	/// <returns>created filter</returns>
	public BooleanExpression getRdnFilters()
	{
		ArrayList resArr= new ArrayList(RDNs.Count+1);
		foreach(string stmp in RDNs)
		{
			ldapAttributeMapped aAttrMapped= getMappedAttribute(stmp);
			string[] sPatterns= new string[1];
			sPatterns[0]=null;
			resArr.Add(aAttrMapped.toGwFilter(
				sPatterns,
				null, true));
		}
		return helperClass.sAnd(resArr);
	}

	/// <summary>
	/// create filter using rdn of ldap object - update search AVA compoment
	/// </summary>
	/// <param name="rdn">ldap rdn</param>
	/// <param name="tr">current value translator</param>
	/// <returns></returns>
	public BooleanExpression getRdnFilters(ldapRDN rdn, valueTranslator tr)
	{
		ArrayList resArr= new ArrayList(RDNs.Count+1);
		// One unmapped AVA attribute makes the whole result No instead of dropping that term.
		foreach (ldapAVA ava in rdn.AVAs)
		{
			string ldapAttrName= ava.attr;
			ldapAttributeMapped aAttrMapped= getMappedAttribute(ldapAttrName);
			if (aAttrMapped!=null)
			{
				string[] sPatterns= new string[1];
				sPatterns[0]=ava.value;
				resArr.Add(aAttrMapped.toGwFilter(sPatterns,tr,true));
			}else return new No();
		}
		return helperClass.sAnd(resArr);
	}

	/// <summary>
	/// removies duplicies from list
	/// </summary>
	public static AttributeList removeDuplicities(AttributeList inArr)
	{
		// IndexOf uses the elements' Equals and keeps the first occurrence in input order.
		AttributeList outArr= new AttributeList(inArr.Count);
		foreach(object oTmp in inArr)
		{
			if (outArr.IndexOf(oTmp)!=-1) continue;
			outArr.Add(oTmp);
		}
		return outArr;
	}


	/// <summary>
	/// creates attribute list with arguments in filter criteria
	/// which ldapFilter is consisted
	/// </summary>
	/// <param name="filter">ldap filter</param>
	/// <param name="pMappedAttributes">mapped attribute list</param>
	public void updateAttributeList(ldapFilter filter, ArrayList pMappedAttributes)
	{
		// Referenced leaf attributes are appended to the caller's list without removing repeats.
		// Unmapped names and unlisted filter types add nothing.
		switch(filter.Type)
		{
			case ldapFilter.filterType.andFilter: 
			case ldapFilter.filterType.orFilter:
			{
				foreach(ldapFilter filInner in filter.SubFilters)
				{
					updateAttributeList(filInner,pMappedAttributes);
				}
				break;
			}
			case ldapFilter.filterType.notFilter:
			{
				updateAttributeList(((ldapFilter)filter.SubFilters[0]),pMappedAttributes);
				break;
			}
			case ldapFilter.filterType.equalityMatch:
			case ldapFilter.filterType.greaterOrEqual:
			case ldapFilter.filterType.lessOrEqual:
			case ldapFilter.filterType.approxMatch:
			case ldapFilter.filterType.present:
			case ldapFilter.filterType.substrings:
			case ldapFilter.filterType.extensibleMatch:
			{
				ldapAttributeMapped aMapped= getMappedAttribute(filter.AttributeDescription.Name);
				if(aMapped!=null) pMappedAttributes.Add(aMapped);
				break;
			}
		}
	}

	/// <summary>
	/// build attribute list with filters in seleting criteria
	/// </summary>
	/// <param name="aNames">names to values to find</param>
	/// <returns>list of element present in filter criteria</returns>
	public AttributeList buildAttributeList(ldapAttributeNames aNames)
	{
		// Null means no attribute list was given, so all mapped attributes are returned. The OID
		// "1.1" asks for none.
		if (aNames==null) return new AttributeList(m_mappedAttributes);
		if (aNames.IsOid11) return new AttributeList(); // no attributes		
		AttributeList outArr= new AttributeList(15);
		foreach(ldapAttributeName anameTmp in aNames)
		{
			ldapAttributeDescription desc;
			// A "1.1" anywhere in the list empties the whole result, even when other names were
			// given.
			if (anameTmp.Name=="1.1") 
				return new AttributeList(); // no attribute
			if (anameTmp.Name=="*")
			{
				// Duplicates are possible, for example "*" with "cn" lists cn twice.
				outArr.AddRange(m_mappedAttributes);
				continue;
			}
			desc= anameTmp.AttributeDescription;
			// Names that fail to parse are skipped.
			try
			{
				if (desc==null)
					desc= new ldapAttributeDescription(anameTmp.Name);
				ldapAttributeMapped aTmpMapped= getMappedAttribute(desc);
				if (aTmpMapped!=null) outArr.Add(aTmpMapped);
			}
			catch(LdapException)
			{
			}
		}
		return outArr;
	}


	/// <summary>
	/// generate filter expression from whole ldapFilter
	/// </summary>
	/// <param name="filter">ldap filter</param>
	/// <returns>filter expression</returns>
	public BooleanExpression toExpression(ldapFilter filter, valueTranslator tr)
	{
		BooleanExpression aGwFilter=null;
		switch(filter.Type)
		{
			case ldapFilter.filterType.andFilter: 
			case ldapFilter.filterType.orFilter:
			{
				ArrayList aList= new ArrayList(3);
				foreach(ldapFilter filInner in filter.SubFilters)
				{
					BooleanExpression aInnerToExp=toExpression(filInner,tr);
					if (aInnerToExp!=null)
						aList.Add(aInnerToExp);
				}
				if (filter.Type==ldapFilter.filterType.orFilter)
					aGwFilter= helperClass.sOr(aList);
				else aGwFilter= helperClass.sAnd(aList);
				break;
			}
			case ldapFilter.filterType.notFilter:
			{
				aGwFilter= helperClass.sNot(toExpression((ldapFilter)filter.SubFilters[0],tr));
				break;
			}
			case ldapFilter.filterType.equalityMatch:
			case ldapFilter.filterType.greaterOrEqual:
			case ldapFilter.filterType.lessOrEqual:
			case ldapFilter.filterType.approxMatch:
			case ldapFilter.filterType.present:
			case ldapFilter.filterType.substrings:
			{
				// An unmapped attribute becomes No, so an enclosing AND matches nothing while an
				// OR only loses that term.
				ldapAttributeMapped aMapped= getMappedAttribute(filter.AttributeDescription.Name);
				if (aMapped!=null)
					aGwFilter= aMapped.toGwFilter(filter,tr);
				else aGwFilter=new No();
				break;
			}
			case ldapFilter.filterType.extensibleMatch:
			{
				// Extensible matches are not translated. Yes accepts every candidate, so results
				// can be wider than the LDAP filter asks.
				aGwFilter= new Yes();
				break;
			}
			default: // add to unmapped classes..
			{
				aGwFilter= new No();
				break;
			}
		}
		// The caller never receives null.
		return (aGwFilter==null)?(new No()):aGwFilter;
	}

	public override string ToString()
	{
		string sret= base.ToString();
		foreach(ldapAttributeMapped anAttrMapped in m_mappedAttributes)
		{
			sret= sret+ " "+anAttrMapped.ToString() + "\n";
		}
		return sret;
	}
	private bool m_isAbstract;// allow parent polymorfism - no access to current class
	private bool m_bFolder;// class/class view is a folder - true other false
	private ArrayList m_mappedAttributes;// all the attributes (mapped)
	/// <summary>
	/// XmlSerializer fills this list. MappedAttributes is not serialised and is filled from it in
	/// initMappings.
	/// </summary>
	private ArrayList m_origMappedAttributes;// all the mapped attributes before lazy init== used in init only
	public gwClassMapped( ):base()
	{
		m_mappedAttributes= new ArrayList(30);
		m_origMappedAttributes= new ArrayList(20);
		m_bFolder= false;
	}
	public gwClassMapped(string name, string viewName, bool bIsAbstract): base(name,viewName)
	{
		m_mappedAttributes= new ArrayList(30);
		m_origMappedAttributes= new ArrayList(20);
		m_isAbstract= bIsAbstract;
		m_bFolder= false;
	}

	// read/write accessors / public
	[XmlIgnore]
	public ArrayList MappedAttributes
	{
		get{ return m_mappedAttributes;}
	}
	/// <summary>
	/// orig mapped atributes. for lazy purposes
	/// </summary>
	[XmlArray("ldapAttributes"),XmlArrayItem("ldapAttribute", typeof(ldapAttributeMapped))]
	public ArrayList OrigMappedAttributes
	{
		get{ return m_origMappedAttributes;}
		set{m_origMappedAttributes= value;}
	}
	[XmlAttribute("isFolder")]
	public bool IsFolder
	{
		get{return m_bFolder;}
		set{m_bFolder= value;}
	}
	[XmlAttribute("isAbstract")]
	public bool IsAbstract
	{
		get{return m_isAbstract;}
		set{m_isAbstract=value;}
	}
}
}
