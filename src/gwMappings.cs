using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using Dalvavia.Groupware;
using Dalvavia.Groupware.LdapExt;

namespace Dalvavia.Ldap
{
/// <summary>
/// sobor with: servers, attributes and classes
/// </summary>
public class gwMappings
{
	[XmlAttribute("readonly_flat")]
	public bool ReadOnlyFlat;
	private string m_baseUID;// baseUID used for backward lookups
	private ArrayList m_cfgItems;// cfg items (sql servers/application/user names)
	/// <summary>
	/// AllClasses holds every class, abstract ones included. Classes holds only the concrete ones
	/// added by initMappings.
	/// </summary>
	private gwClassesMapped m_gwClassesAll;// classes allready sorted
	private gwClassesMapped m_gwClasses;// sorted classes
	private string m_name;// name of the mapping = eg. for debug messages

	public gwMappings()
	{
		m_gwClasses= new gwClassesMapped();
		m_gwClassesAll= new gwClassesMapped();
		m_cfgItems= new ArrayList(10);
	}
	[XmlArray("gwClasses"),XmlArrayItem("gwClass", typeof(gwClassMapped))]
	public gwClassesMapped AllClasses
	{
		get{return m_gwClassesAll;}
		set{m_gwClassesAll= value;}
	}

	[XmlIgnore]
	public gwClassesMapped Classes
	{
		get{return m_gwClasses;}
	}

	/// <summary>
	/// generate expression for all concrete classes (bFolder==false) or folder only (bFolder==true)
	/// </summary>
	/// <param name="bFolder">false == all classes, true== only folders</param>
	/// <returns>the expressiong</returns>
	public BooleanExpression getAllClassesFilter(bool bFolder)
	{
		ArrayList tmp= new ArrayList(m_gwClasses.Count);
		foreach(gwClassMapped gwMTmp in Classes)
		{
			// With bFolder false every concrete class is included; with true only the IsFolder
			// ones are.
			if ((bFolder && gwMTmp.IsFolder) || (!bFolder))
				tmp.Add(gwMTmp.thisClassFilter);
		}
		return (helperClass.sOr(tmp));
	}

	/// <summary>
	/// get sql server information
	/// </summary>
	/// <param name="settingsName">setting name</param>
	/// <returns>value or null if isnt set</returns>
	public string getSettings(ldapConfigItem.eSettings settingsName)
	{
		foreach(ldapConfigItem cfgTmp in m_cfgItems)
		{
			if (cfgTmp.name==settingsName) return cfgTmp.value;
		}
		return null;
	}

	/// <summary>
	/// set sql server setting
	/// </summary>
	/// <param name="name">server name</param>
	/// <param name="value">value of setting</param>
	public void setSettings(ldapConfigItem.eSettings name, string value)
	{
		foreach(ldapConfigItem cfgTmp in m_cfgItems)
		{
			if (cfgTmp.name== name)
			{
				cfgTmp.value=value;
				return;
			}
		}
		// An existing name is updated in place, so items added only through here stay unique per
		// name.
		CfgItems.Add(new ldapConfigItem(name,value));
	}

	/// <summary>
	/// init all mappings with arguments
	/// </summary>
	/// <param name="initSession">session to init/parse whatever</param>
	/// <param name="cfg">already loaded configuration</param>
	public void initMappings(GWSession initSession, gwLdapConfig cfg)
	{
		ldapDebug.Write(ldapDebugLevel.loadCfg,"[$gw_config_init_mapp|{0}]",Name);
		// Each class is derived inside this loop. createDerivedClass copies the parents'
		// MappedAttributes and RDNs as they stand at that moment. A parent listed later in
		// AllClasses still has an empty list then and contributes nothing, so parents must come
		// before their children.
		foreach(gwClassMapped cMappedTmp in AllClasses) // init all the classes
		{
			// This method must run only once per load. A second call appends the attributes and
			// the parent views again.
			cMappedTmp.MappedAttributes.AddRange(cMappedTmp.OrigMappedAttributes);
			foreach(string smtmp in cMappedTmp.ParentClassViewNames)
			{
				gwClassMapped parentMapped= AllClasses.findClassByViewName(smtmp);
				if (parentMapped==null)
				{
					// A view name that is not found locally is read as "mapping.view", split at
					// the first dot only. For example, "mail.person" looks up view "person" in
					// mapping "mail", and "a.b.c" looks up "b.c" in "a".
					if (smtmp.IndexOf('.')!=-1)
					{
						char[] separators = {'.'};
						string[] parts= smtmp.Split(separators,2); 
						gwMappings mappings= cfg.MappingsCollection.getMappingsByName(parts[0]);
						if (mappings==null)
							throw new Exception("ClassView: "+smtmp+" not found!");
						parentMapped= mappings.AllClasses.findClassByViewName(parts[1]);
						if (parentMapped==null)
							throw new Exception("ClassView: "+smtmp+" not found!");
					}
					else throw new Exception("ClassView: "+smtmp+" not found!");
				}
				cMappedTmp.ParentClassViews.Add(parentMapped);
			}
			foreach(ldapAttributeMapped attrTmp in cMappedTmp.OrigMappedAttributes)
			{
				// init the attrribute
				foreach(ldapAttributeValue valTmp in attrTmp.AttributeVals) // for each value
				{
					// init all the gw objects
					foreach(gwAttribute gwAttrTmp in valTmp.GwAttrsObjs)
						gwAttrTmp.Init(initSession);
				}
			}
			// make parent       
			cMappedTmp.createDerivedClass();
			// set to compute values to get to the entire RDN value
			// also set IsRDNPart parameter to true or false...
			foreach(string sRdnTmp in cMappedTmp.RDNs)
			{
				// Every RDN, own or inherited, must resolve to a mapped attribute (name match
				// ignoring case), otherwise initialisation stops.
				ldapAttributeMapped aRdnAttrTmp= cMappedTmp.getMappedAttribute(sRdnTmp);
				if (aRdnAttrTmp==null)
				{
					throw new LdapException("[$ex_attr_mapp_not_found|"+sRdnTmp+"|"+cMappedTmp.Name+"]");
				}
				// This sets the flag on the shared attribute object. An RDN attribute inherited
				// from a parent is therefore marked on the parent too.
				aRdnAttrTmp.isRdnPart= true;
			}
			// Abstract classes stay in AllClasses and can still serve as parents. They never enter
			// Classes, so getAllClassesFilter never includes them.
			if (!cMappedTmp.IsAbstract) Classes.Add(cMappedTmp);
		}
	}

	/// <summary>
	/// check if user is member of our ldap users group.
	/// </summary>
	/// <param name="session">gw session to use</param>
	public void checkUserGroup(GWSession session)
	{
		string sUserName= session.AccountName;
		// An empty account name skips the group check entirely.
		if (sUserName=="")
			return;
		Row[] r= session.Select(new int[]{(int)PropertyNameTags.ptName,(int)PropertyNameTags.ptClass},
			new And(new BooleanExpression[]{new Eq((int)PropertyNameTags.ptLogin, sUserName),
			new Eq((int)PropertyNameTags.ptClass, "GW.ACCOUNT")}));
		if (r.Length<1)
			throw new Exception("Cant find user: "+sUserName);
		GWAccount aAccount=(GWAccount)session.RowsToObjects(r)[0];
		GWGroup aGroupLdap= (GWGroup)session.GetObject(session.LDAPUsersUID);
		foreach(MemberStruct msTmp in aGroupLdap.Members) // check if user is member of ldap user  group
		{
			// Only direct members are compared. The first account row found is the one used.
			if (msTmp.Member==aAccount.UID) 
				return;
		}
		throw new Exception("User: "+sUserName+ " is not member of LDAP user group");
	}
	/// <summary>
	/// create a GWSession with respect to 3.0 connection
	/// </summary>
	/// <param name="userName">calling user</param>
	/// <param name="userPwd">calling user password</param>
	/// <param name="checkLdapGroup">check if user is member of LDAP users group</param>
	/// <returns></returns>
	public GWSession createSession(string userName, string userPwd, bool checkLdapGroup)
	{
		// Server and application are required. A DbUserName selects the overload with database
		// credentials, and DbUserPwd is passed even when unset.
		if (getSettings(ldapConfigItem.eSettings.SqlApplication)==null || getSettings(ldapConfigItem.eSettings.SqlServer)==null)
		{
			throw new Exception("You have to set GW connection parameters: gwSqlServer, gwSqlApplication");
		}
		GWSession session= null;
		if (getSettings(ldapConfigItem.eSettings.DbUserName)!=null)
			session= GWSessionPool.GetSession(getSettings(ldapConfigItem.eSettings.SqlServer),
				getSettings(ldapConfigItem.eSettings.DbUserName),
				getSettings(ldapConfigItem.eSettings.DbUserPwd),
				getSettings(ldapConfigItem.eSettings.SqlApplication),
				userName, userPwd);
		else
			session= GWSessionPool.GetSession(getSettings(ldapConfigItem.eSettings.SqlServer),
				getSettings(ldapConfigItem.eSettings.SqlApplication),
				userName, userPwd);
		if (checkLdapGroup)
			checkUserGroup(session);
		return session;
	}

	/// <summary>
	/// generate the mapping ldap classes/attributes for configuration file - not used in the server
	/// </summary>
	/// <param name="initSession">gw connection</param>
	public void createCommonGwMappingsLdapClasses(GWSession initSession, System.IO.TextWriter tw)
	{
		 ClassInfo[] gwClassesInfo= initSession.GetClassesInfo();
		 PropertyInfo[] gwPropInfo= initSession.GetPropertiesInfo();
		foreach(ldapCfgAttributeType aTmp in ldapCfgAttributeType.baseAttributeTypes)
			tw.Write(aTmp.ToString());
		foreach(ClassInfo cInfTmp in gwClassesInfo)
		{
			ldapCfgObjectClass clTmp= new ldapCfgObjectClass(cInfTmp);
			foreach(PropertyInfo propTmp in gwPropInfo) // foreach every gw class build ldap class
			{
				// Class "GW" also receives the properties whose ClassName is empty.
				if (propTmp.ClassName==cInfTmp.ClassName || (cInfTmp.ClassName=="GW" && propTmp.ClassName=="")) // us or general prop
				{
					ldapCfgAttributeType aAttr= new ldapCfgAttributeType(propTmp);
					tw.Write(aAttr.ToString());
					if (propTmp.PropTypeMustExist==PTN.ptnMustExist)
						clTmp.MustAttrs.Add(aAttr);
					else
						clTmp.MayAttrs.Add(aAttr);
				}
			}
			tw.Write(clTmp.ToString());
		}
	}
	/// <summary>
	/// generate the mapping classes/attributes for configuration file - used in the server
	/// </summary>
	/// <param name="initSession">gw connection</param>
	public void createCommonGwMappings(GWSession initSession, int[] pRDNsTags)
	{
		ClassInfo[] gwClassesInfo= initSession.GetClassesInfo();
		PropertyInfo[] gwPropInfo= initSession.GetPropertiesInfo();
		// Only AllClasses is cleared. Classes keeps whatever an earlier initMappings put there.
		AllClasses.Clear();
		foreach(ClassInfo cInfTmp in gwClassesInfo)
		{
			gwClassName gwCName= new gwClassName(cInfTmp.ClassName) ;
			gwClassMapped clTmp= new gwClassMapped(gwCName.GwClassName,gwCName.MappViewName,false);
			if (gwCName.isDerivedFrom("gwFolder"))
				clTmp.IsFolder=true;
			// A derived class gets a parent view and no RDNs, so it inherits them in
			// createDerivedClass. A root class takes its RDNs from pRDNsTags, by default name then
			// tag.
			if (gwCName.MappParentViewName!=null)
				clTmp.ParentClassViewNames.Add(gwCName.MappParentViewName);
			else // main class = constains RDNs data..
			{
				if (pRDNsTags==null)
				{
					pRDNsTags= new int[]{(int)PropertyNameTags.ptName, (int)PropertyNameTags.ptTag};
				}
				// The RDN order follows pRDNsTags. A tag with no matching property is skipped
				// without error.
				foreach(int iRdnTag in pRDNsTags)
				{
					foreach(PropertyInfo propTmp in gwPropInfo) // foreach every gw class build ldap class
					{
						if (propTmp.PropTagID==iRdnTag)
						{
							clTmp.RDNs.Add(new gwPropertyName(propTmp.PropName).LdapAttributeName);
							break;
						}
					}
				}
			}
			ldapAttributeMapped attrTmp= new ldapAttributeMapped("objectClass");
			ldapAttributeValue valTmp= null;
			clTmp.OrigMappedAttributes.Add(attrTmp);
			attrTmp.ValAccess=ldapAttributeMapped.valAccess.vaRead;
			foreach(string scName in gwCName.LdapClassHier)
			{
				valTmp= new ldapAttributeValue();
				valTmp.ValType= ldapAttributeValue.valType.vtStatic;
				valTmp.StaticValue= scName;
				attrTmp.AttributeVals.Add(valTmp);
			}
			attrTmp= new ldapAttributeMapped("structuralObjectClass");
			clTmp.OrigMappedAttributes.Add(attrTmp);
			attrTmp.ValAccess=ldapAttributeMapped.valAccess.vaRead;
			valTmp= new ldapAttributeValue();
			valTmp.ValType= ldapAttributeValue.valType.vtStatic;
			valTmp.StaticValue= gwCName.LdapClassName;
			attrTmp.AttributeVals.Add(valTmp);
			foreach(PropertyInfo propTmp in gwPropInfo) // foreach property - map to all the classes
			{
				if (propTmp.ClassName==cInfTmp.ClassName || (cInfTmp.ClassName=="GW" && propTmp.ClassName=="")) // us or general prop
				{
					gwPropertyName propName= new gwPropertyName(propTmp.PropName);
					attrTmp= new ldapAttributeMapped(propName.LdapAttributeName);
					clTmp.OrigMappedAttributes.Add(attrTmp);
					valTmp = new ldapAttributeValue();
					valTmp.ValType= ldapAttributeValue.valType.vtMapped;
					// Bit 4096 of PropType selects the multi-valued format. For example, 4099
					// gives vfMulti and 3 gives vfOneToOne.
					bool bMulti=((int)propTmp.PropType & 4096)==4096;
					if (bMulti)
						valTmp.ValFormat= ldapAttributeValue.valFormat.vfMulti;
					else
						valTmp.ValFormat= ldapAttributeValue.valFormat.vfOneToOne;
					attrTmp.ValAccess=ldapAttributeMapped.valAccess.vaReadWrite;
					attrTmp.AttributeVals.Add(valTmp);
					gwAttribute gwAttrTmp = new gwAttribute();
					if (bMulti)
						gwAttrTmp.Format= gwAttribute.gwPropFormat.multiVal;
					else
						gwAttrTmp.Format= gwAttribute.gwPropFormat.noFormat;
					gwAttrTmp.PropertyName= propTmp.PropName;
					valTmp.GwAttrsObjs.Add(gwAttrTmp);
				}
			}
			AllClasses.Add(clTmp);
		}
	}
	
	/// <summary>
	/// generate ldap mapping structure in GW database (ldap_mapping_configuration folder)
	/// </summary>
	/// <param name="ses">session to generate in</param>
	/// <param name="ldapMappingConfigRoot">parent container folder for all ldap mappings</param>
	public void createMappingsConfing(GWSession ses, UID ldapMappingConfigRoot, int nFolderFlags)
	{
		GWFolder mappings= new GWFolder(ses);
		mappings.ParentFolder= ldapMappingConfigRoot;
		mappings.Name=Name;
		PropertyValue pVal= new PropertyValue();
		pVal.Boolean= true;
		mappings.SetProperty(107, pVal);
		mappings.CommitWrite();
		UID newUid= mappings.UID;
		// BaseUID points at the new folder before any links are created under it.
		BaseUID=newUid.ToString();
		// create mappings
		switch(Name)
		{
			// These two names always get both links, regardless of nFolderFlags.
			case "accounts-ad":
			case "local-contacts-ad": 
			{
				GWLdapVirtualLink linkPriv= new GWLdapVirtualLink(ses);
				linkPriv.ParentFolder= newUid;
				linkPriv.Name= "Link to local user contacts folder";
				linkPriv.RelativeLinkTarget= RelSystemUID.ruidLocalUserContacts;
				linkPriv.TranslateLevel= 1;
				linkPriv.CommitWrite();
				GWLdapVirtualLink linkGlob= new GWLdapVirtualLink(ses);
				linkGlob.ParentFolder = newUid;
				linkGlob.Name= "Link to local users folder";
				linkGlob.RelativeLinkTarget= RelSystemUID.ruidLocalUsers;
				linkGlob.TranslateLevel= 1;
				linkGlob.CommitWrite();
				break;
			}
			case "mail-zilla":
			case "mail-ad":
			case "mail": 
			{
				// Here bits 0 to 3 select private contacts, shared contacts, public and local user
				// contacts, and the system link is always added. For example, flags 5 (binary 101)
				// add private contacts, public and system.
				if (getFlagFromInt(nFolderFlags,0))
				{
					GWLdapVirtualLink linkPriv= new GWLdapVirtualLink(ses);
					linkPriv.ParentFolder= newUid;
					linkPriv.Name= "Link to private contacts folder";
					linkPriv.RelativeLinkTarget= RelSystemUID.ruidGlobalContacts;
					linkPriv.TranslateLevel= 1;
					linkPriv.CommitWrite();
				}
				if (getFlagFromInt(nFolderFlags,1))
				{
					GWLdapVirtualLink linkPub= new GWLdapVirtualLink(ses);
					linkPub.ParentFolder = newUid;
					linkPub.Name= "Link to shared contacts";
					linkPub.RelativeLinkTarget= RelSystemUID.ruidPublicContacts;
					linkPub.TranslateLevel= 1;
					linkPub.CommitWrite();
				}
				if (getFlagFromInt(nFolderFlags,2))
				{
					GWLdapVirtualLink linkPub= new GWLdapVirtualLink(ses);
					linkPub.ParentFolder = newUid;
					linkPub.Name= "Link to public folder";
					linkPub.RelativeLinkTarget= RelSystemUID.ruidPublic;
					linkPub.TranslateLevel= 1;
					linkPub.CommitWrite();
				}
				if (getFlagFromInt(nFolderFlags,3))
				{
					GWLdapVirtualLink linkLoc= new GWLdapVirtualLink(ses);
					linkLoc.ParentFolder = newUid;
					linkLoc.Name= "Link to local user contacts folder";
					linkLoc.RelativeLinkTarget= RelSystemUID.ruidLocalUserContacts;
					linkLoc.TranslateLevel= 1;
					linkLoc.CommitWrite();
				}
				GWLdapVirtualLink linkGw= new GWLdapVirtualLink(ses);
				linkGw.ParentFolder = newUid;
				linkGw.Name= "Link to GW System object";
				linkGw.RelativeLinkTarget= RelSystemUID.ruidGroupwareSystem;
				linkGw.TranslateLevel= 1;
				linkGw.CommitWrite();
				break;
			}
			default:
			{
				// In the default case, bit 0 selects System, bit 1 Public and bit 2 Intranet.
				if (getFlagFromInt(nFolderFlags,0))
				{
					GWLdapVirtualLink linkSys= new GWLdapVirtualLink(ses);
					linkSys.ParentFolder= newUid;
					linkSys.Name= "Link to System folder";
					linkSys.RelativeLinkTarget= RelSystemUID.ruidSystem;
					linkSys.TranslateLevel= 1;
					linkSys.CommitWrite();
				}
				if (getFlagFromInt(nFolderFlags,1))
				{
					GWLdapVirtualLink linkPub= new GWLdapVirtualLink(ses);
					linkPub.ParentFolder = newUid;
					linkPub.Name= "Link to Public folder";
					linkPub.RelativeLinkTarget= RelSystemUID.ruidPublic;
					linkPub.TranslateLevel= 1;
					linkPub.CommitWrite();
				}
				if (getFlagFromInt(nFolderFlags,2))
				{
					GWLdapVirtualLink linkPub= new GWLdapVirtualLink(ses);
					linkPub.ParentFolder = newUid;
					linkPub.Name= "Link to Intranet folder";
					linkPub.RelativeLinkTarget= RelSystemUID.ruidIntranet;
					linkPub.TranslateLevel= 1;
					linkPub.CommitWrite();
				}
				break;
			}
		}
	}
	/// <summary>
	/// extract one flag from int set
	/// </summary>
	/// <param name="nFlags">flag array</param>
	/// <param name="nBit">bit to check</param>
	/// <returns>is/isnot</returns>
	public static bool getFlagFromInt(int nFlags, int nBit)
	{
		// For example, (5,2) gives true and (5,1) gives false. C# masks the shift count to 5 bits,
		// so nBit 32 tests bit 0.
		return !((nFlags & (1<<nBit))==0);
	}
	[XmlIgnore]
	public ArrayList CfgItems
	{
		get{return m_cfgItems;}
		set{m_cfgItems = value;}
	}
	[XmlAttribute("name")]
	public string Name
	{
		get{return m_name;}
		set{m_name= value;}
	}
	
	/// <summary>
	/// return uid from string form
	/// </summary>
	/// <returns>the uid</returns>
	public UID getBaseUid()
	{
		// A null or empty BaseUID is overwritten with the null UID string, so this getter changes
		// state.
		if (BaseUID==null||BaseUID=="") { BaseUID=GW602INT.NullUID.ToString(); return GW602INT.NullUID;}
		return (UID)BaseUID;
	}
	[XmlAttribute("baseUID")]
	public string BaseUID
	{
		get{return m_baseUID;}
		set{m_baseUID= value;}
	}
}
}
