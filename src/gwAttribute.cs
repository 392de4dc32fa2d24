using System;
using System.Xml.Serialization;
using Dalvavia.Groupware;
using Dalvavia.Groupware.Contacts;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Maps one groupware property, named by PropertyName and shaped by Format, to LDAP values and
	/// back. Init must run before Tag, Type or PropInfo are read, because they dereference m_pInfo.
	/// </summary>
	public class gwAttribute
	{
		/// <summary>
		/// Formatovani atributu pri prevodu z GW->LDAP a naopak
		/// </summary>
		public enum gwPropFormat
		{
			/// <summary>
			/// Nebude se nijak modifikovat
			/// </summary>
			noFormat = 0,
			/// <summary>
			/// MultiVal hodnota - poskytne vsechny hodnoty MVHodnoty
			/// </summary>
			multiVal = 1,
			/// <summary>
			/// Prevede UID na jmeno
			/// </summary>
			uid2name = 2,
			/// <summary>
			/// MultiVal hodnota binarnich certifikatu - poskytne surova data certifikatu
			/// </summary>
			multiValBinCert = 3,
		};

		/// <summary>
		/// Property info ji zjistuje na zaklade jmena
		/// </summary>
		private PropertyInfo
			m_pInfo;
			
		/// <summary>
		/// Format atributu
		/// </summary>
		private gwPropFormat
			m_propFormat;

		/// <summary>
		/// GW jmeno atributu
		/// </summary>
		private string
			m_propName;

		/// <summary>
		/// Je tento atribut pouze pro posilani do complexnich vlastnosti
		/// </summary>
		private
			bool m_bComplexGwProp;

		public gwAttribute()
		{
		}
		/// <summary>
		/// Looks up the PropertyInfo by exact name. The six distribution-list names the session
		/// does not report get a virtual info with tag 0 and are marked complex. Any other unknown
		/// name throws.
		/// </summary>
		public void
			Init( GWSession ses)
		{
			// Najde odpovidajici PropertyInfo pro tuto vlastnost
			PropertyInfo[] propsInfo = ses.GetPropertiesInfo();

			foreach( PropertyInfo propInfo in propsInfo)
			{
				if( m_propName == propInfo.PropName)
				{
					m_pInfo = propInfo;
					return;
				}
			}

			// Vlastnosti nevrati GWPropertyInfo, proto je pevne zadefinuju

			if( 
				   m_propName == "PR_DLIST_DISPLAY_NAMES-EXPANDED" ||
				   m_propName == "PR_DLIST_EMAILS-EXPANDED" ||
				   m_propName == "PR_DLIST_UIDS-EXPANDED" ||
				   m_propName == "PR_DLIST_DISPLAY_NAMES-TOP" ||
				   m_propName == "PR_DLIST_EMAILS-TOP" ||
				   m_propName == "PR_DLIST_UIDS-TOP")
			{
				m_bComplexGwProp = true;
				m_pInfo = new PropertyInfo( m_propName, 0, (PropertyType) PropType.virt);
				return;
			}
			throw new LdapException( "[$ex_unknown_gw_prop_name|" + m_propName + "]");
		}

		/// <summary>
		/// Namapuje Property hodnotu na data pro ulozeni v ldapu
		/// </summary>
		/// <param name="gwVal">Originalni hodnota</param>
		/// <param name="tr">Translator na prevod UID - displayName</param>
		/// <returns>Hodnota pro odeslani do LDAP serveru. Tuto hodnotu musi zpracovat
		/// serializer!
		/// </returns>
		private object 
			gwValue2ldapValue( PropertyValue gwVal, valueTranslator tr)
		{
			object ldapVal = null;
			// A null value gives null. DateTime goes through LdapDateTime with the session, and
			// every other type is sent as its ToString text.
			if( m_propFormat == gwPropFormat.noFormat)
			{
				// Jednotlive hodnoty nemodifikuju
				if( gwVal.Untyped == null)
				{
					// Ziskal jsem null hodnotu - rovnou vracim null
					ldapVal = null;
				}
				else
				{
					switch( this.Type)
					{
						case PropertyType.DateTime:
							ldapVal = LdapDateTime.ToString( tr.getSession(), gwVal.DateTime);
							break;
						
						case PropertyType.String8:
						case PropertyType.Binary:
						case PropertyType.PString8:
						case PropertyType.UID:
						case PropertyType.Bool:
						case PropertyType.Byte:
						case PropertyType.ShortInt:
						case PropertyType.Int:
						case PropertyType.BigInt:
						case PropertyType.Currency:
						case PropertyType.Float:
						case PropertyType.Null:
						default:
							ldapVal = gwVal.ToString();
							break;

					}
				}
			}
			else if( m_propFormat == gwPropFormat.multiVal || m_propFormat == gwPropFormat.multiValBinCert)
			{
				// Prevedu do reprezentace jako mutivalue stringy
				ldapVal = ToMVString( gwVal, m_propFormat == gwPropFormat.multiValBinCert, tr);
			}
			else if( m_propFormat == gwPropFormat.uid2name)
			{
				// Prevedu UID na displayName
				switch( this.Type)
				{
					case PropertyType.UID:
						ldapVal = tr.uid2name( gwVal.UID);
						break;
					default:
						throw new LdapException("[$ex_gw_to_ldap_val|" + Type + "|" + m_propFormat + "]");
				}
			}
			return ldapVal;
		}
		/// <summary>
		/// Returns string[] for scalar multi-value types and byte[][] for MV_Binary. Any type not
		/// listed throws LdapException.
		/// </summary>
		private object[]
			ToMVString( PropertyValue pVal, bool bCert, valueTranslator tr)
		{
			object[] ldapVal = null;
			int ldapValIdx = 0;
			switch( this.Type)
			{
				case PropertyType.MV_UID:
					ldapVal = new string[ pVal.MVUID.Length];
					foreach( UID uid in pVal.MVUID)
						ldapVal[ldapValIdx++] = uid.ToString();
					break;

				case PropertyType.MV_Bool:
					ldapVal = new string[ pVal.MVBoolean.Length];
					foreach( bool bVal in pVal.MVBoolean)
						ldapVal[ldapValIdx++] = bVal.ToString();
					break;
				case PropertyType.MV_Byte:
					ldapVal = new string[ pVal.MVByte.Length];
					foreach( byte bVal in pVal.MVByte)
						ldapVal[ldapValIdx++] = bVal.ToString();
					break;
				case PropertyType.MV_ShortInt:
					ldapVal = new string[ pVal.MVShortInt.Length];
					foreach( short sVal in pVal.MVShortInt)
						ldapVal[ldapValIdx++] = sVal.ToString();
					break;
				case PropertyType.MV_Int:
					ldapVal = new string[ pVal.MVInt.Length];
					foreach( int sVal in pVal.MVInt)
						ldapVal[ldapValIdx++] = sVal.ToString();
					break;
				case PropertyType.MV_BigInt:
					ldapVal = new string[ pVal.MVBigInt.Length];
					foreach( long sVal in pVal.MVBigInt)
						ldapVal[ldapValIdx++] = sVal.ToString();
					break;
				case PropertyType.MV_Binary:
					// ldapVal is typed object[] but holds a string[] or byte[][] through array
					// covariance. Each element store is type-checked at run time, so each branch
					// must store only strings or only byte arrays.
					ldapVal = new byte[ pVal.MVBinary.Length][];
					if( bCert)
					{
						GWX509Certificate cert = null;
						foreach( PropertyValueBinary valBin in pVal.MVBinary)
						{
							cert = new GWX509Certificate( valBin.Value);
							ldapVal[ldapValIdx++] = cert.PureCertificate.GetRawCertData();
						}

					}
					else
					{
						foreach( PropertyValueBinary valBin in pVal.MVBinary)
							ldapVal[ldapValIdx++] = valBin.Value;
					}
					break;

				case PropertyType.MV_PString8:
				case PropertyType.MV_String8:
					ldapVal = pVal.MVString;
					break;
				case PropertyType.MV_DateTime:
					ldapVal = new string[ pVal.MVDateTime.Length];
					foreach( DateTime dtVal in pVal.MVDateTime)
						ldapVal[ldapValIdx++] = LdapDateTime.ToString( tr.getSession(), dtVal);
					break;
				case PropertyType.MV_Currency:
					ldapVal = new string[ pVal.MVCurrency.Length];
					foreach( decimal cVal in pVal.MVCurrency)
						ldapVal[ldapValIdx++] = cVal.ToString();
					break;
				case PropertyType.MV_Float:
					ldapVal = new string[ pVal.MVFloat.Length];
					foreach( double dVal in pVal.MVFloat)
						ldapVal[ldapValIdx++] = dVal.ToString();
					break;

				default:
					throw new LdapException("[$ex_gw_to_ldap_val|" + Type + "|" + m_propFormat + "]");
			}

			return ldapVal;
		}

		private bool IsValueFilled( GWObjectBase pObj, int[] nFilledTagsList)
		{
			int i;
			// Linear scan over the tags. An empty list always gives false.
			for( i = 0; i < nFilledTagsList.Length; ++i)
			{
				if( nFilledTagsList[i] == this.Tag)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Namapuje Property hodnotu na data pro ulozeni v ldapu. Prevod je vzdy na zaklade
		/// atributu format, viz @ref gwPropFormat
		/// </summary>
		/// <param name="gwVal">Originalni hodnota pro namapovani</param>
		/// <param name="tr">Translator na prevod UID - displayName</param>
		/// <returns>Hodnota pro odeslani do LDAP serveru. Tuto hodnotu musi zpracovat
		/// serializer!
		/// </returns>
		public object 
			gwValue2ldapValue( GWObjectBase pObj, valueTranslator tr, int[] nFilledTagsList)
		{
			// A null list converts unconditionally. Otherwise an attribute whose tag is not listed
			// returns null without reading the object.
			if( nFilledTagsList != null && !IsValueFilled( pObj, nFilledTagsList) )
			{
				// Pokud opky jsou na zaklade vyplnenosti hodnot, jejich filtry se zadnou z techto
				// hodnot nedotkly, toto je okamzitý návrat
				return null;
			}
			// Only LdapException reaches the caller. A GWException means the property is absent,
			// and every other failure also yields null, so the attribute is left out.
			try
			{
				if( m_bComplexGwProp)
				{
					// Konverze complex propery na pole treba emailu
					return constructComplexPropertyLdap( pObj);
				}
				else
				{
					// GW PropertyValue, rovnou si zkonvertuje do LDAP tvaru
					PropertyValue gwVal = pObj.GetProperty( Tag);
					return gwValue2ldapValue( gwVal, tr);
				}
			}
			catch( LdapException ex)
			{
				throw ex;
			}
			catch( GWException)
			{
				// Atribut nebyl nalezen, null je ok
				return null;
			}
			catch( Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Specialni konverze complex property na data pro ulozeni v LDAP
		/// </summary>
		/// <param name="ldapVal"></param>
		/// <param name="pObj"></param>
		public void
			constructComplexPropertyGw( object ldapVal, GWObjectBase pObj)
		{
			bool bDLEmailsTop = m_propName == "PR_DLIST_EMAILS-TOP";
			// Only the TOP names write to the list. EXPANDED names reach this method but change
			// nothing.
			bool bDLDisplayNamesTop = m_propName == "PR_DLIST_DISPLAY_NAMES-TOP";
			bool bDLUIDsTop = m_propName == "PR_DLIST_UIDS-TOP";

			if(      bDLEmailsTop
				  || bDLDisplayNamesTop
				  || bDLUIDsTop)
			{
				// Kontaktni adresar, vkladam do prvnich X nazvu
				GWDistributionList grp = (GWDistributionList) pObj;
				// Load runs first so that Count and the resize work on the current membership.
				grp.Members.Load();

				// jedina hodnota prichazi od LDAP serializeru jako jednoduchy string
				string[] vals = ldapVal.GetType() == typeof( System.String) ? new string[]{ (string) ldapVal} : (string[]) ldapVal;

				// Nejprve upravim pocet clenu
				while( grp.Members.Count > vals.Length)
					grp.Members.RemoveAt( vals.Length);
				while( grp.Members.Count < vals.Length)
					grp.Members.Add( new GWDistributionListMember());

				int j = 0;
				// Nakonec rozlisim vkladani displayName nebo emailu
				foreach( GWDistributionListMember mem in grp.Members)
				{
					if( bDLEmailsTop)
						mem.EmailAddress = vals[j++];
					else if( bDLDisplayNamesTop)
						mem.DisplayName = vals[j++];
					else if( bDLUIDsTop)
						mem.ContactReference = (UID) vals[j++];
				}
			}
		}
		/// <summary>
		/// Specialni metoda pro konverzi complex property na LDAP data.
		/// </summary>
		/// <param name="pObj"></param>
		/// <returns></returns>
		public object 
			constructComplexPropertyLdap( GWObjectBase pObj)
		{
		
			bool bDLEmailsEx = m_propName == "PR_DLIST_EMAILS-EXPANDED";
			bool bDLDisplayNamesEx = m_propName == "PR_DLIST_DISPLAY_NAMES-EXPANDED";
			bool bDLUIDsEx = m_propName == "PR_DLIST_UIDS-EXPANDED";

			bool bDLEmailsTop = m_propName == "PR_DLIST_EMAILS-TOP";
			bool bDLDisplayNamesTop = m_propName == "PR_DLIST_DISPLAY_NAMES-TOP";
			bool bDLUIDsTop = m_propName == "PR_DLIST_UIDS-TOP";

			if(      bDLEmailsTop
					|| bDLDisplayNamesTop
					|| bDLUIDsTop)
			{
				// Kontaktni adresar, ctu prvnich X nazvu
				GWDistributionList grp = (GWDistributionList) pObj;
				grp.Members.Load();

				string[] ldapVal = new string[grp.Members.Count];
				int j = 0;
				foreach( GWDistributionListMember mem in grp.Members)
				{
					if( bDLEmailsTop)
						ldapVal[j++] = mem.EmailAddress;
					else if( bDLDisplayNamesTop)
						ldapVal[j++] = mem.DisplayName;
					else if( bDLUIDsTop)
						ldapVal[j++] = mem.ContactReference.ToString();
				}
				return ldapVal;
			}
			else
			{
				// Kontaktni adresar, ctu expandovane cleny
				GWDistributionList grp = (GWDistributionList) pObj;
				grp.Members.Load();
				// Members are loaded before Expand. EXPANDED names read the expanded set, while
				// TOP names read only the direct members.
				GWDistributionListMembers expanded = grp.Expand();

				string[] ldapVal = new string[expanded.Count];
				int j = 0;
				foreach( GWDistributionListMember mem in expanded)
				{
					if( bDLEmailsEx)
						ldapVal[j++] = mem.EmailAddress;
					else if( bDLDisplayNamesEx)
						ldapVal[j++] = mem.DisplayName;
					else if( bDLUIDsEx)
						ldapVal[j++] = mem.ContactReference.ToString();
				}

				return ldapVal;
			}
		}

		/// <summary>
		/// Prevede LDAP hodnotu na Groupware a namapuje jednu vlastnost
		/// </summary>
		/// <param name="ldapVal">LDAP hodnota, typ stringu nebo stringu[] pro
		/// multi value atributy</param>
		/// <param name="pObj"></param>
		/// <param name="tr"></param>
		public void 
			ldapValue2gwValue( object ldapVal, GWObjectBase pObj, valueTranslator tr)
		{
			// Pokud existuje complexni konverze att, konveruji. Neni to nejhezci reseni a vyssi
			// vrstva by nemela znat tyto detaily. Pokud by se pocet takoveto atributu prudce
			// zvetsoval, doporucuju predelat
			if( m_bComplexGwProp)
			{
				constructComplexPropertyGw( ldapVal, pObj);
			}
			else
			{
				PropertyValue val = ldapValue2gwValue( ldapVal, tr);
				// Nastavi hodnotu
				pObj.SetProperty( Tag, val);
			}
		}

		/// <summary>
		/// Prevede jednu LDAP hodnotu na format pro Groupware
		/// </summary>
		/// <param name="ldapVal">LDAP hodnota, typ stringu nebo stringu[] pro
		/// multi value atributy</param>
		/// <param name="tr">Translator pro prevody UID - displayName</param>
		/// <returns></returns>
		public PropertyValue
			ldapValue2gwValue( object ldapVal, valueTranslator tr)
		{
			// In noFormat the value must be a single string, because a string[] fails the cast.
			// Parse uses the current culture, the same culture ToString used when the value was
			// written, e.g. a Bool sent as "True" parses back.
			PropertyValue val = new PropertyValue();
			if( m_propFormat == gwPropFormat.noFormat)
			{
				// Jednotlive hodnoty nemodifikuju
				switch( this.Type)
				{
					case PropertyType.PString8:
					case PropertyType.String8:
						val.String = (string) ldapVal;
						break;
					case PropertyType.UID:
						val.UID = (UID) (string)ldapVal;
						break;
					case PropertyType.ShortInt:
						val.ShortInt = Int16.Parse( (string)ldapVal);
						break;
					case PropertyType.Int:
						val.Int = Int32.Parse( (string)ldapVal);
						break;
					case PropertyType.BigInt:
						val.BigInt = Int64.Parse( (string)ldapVal);
						break;
					case PropertyType.DateTime:
						val.DateTime = LdapDateTime.Parse( tr.getSession(), (string) ldapVal);
						break;
					case PropertyType.Bool:
						val.Boolean = Boolean.Parse( (string)ldapVal);
						break;
					case PropertyType.Byte:
						val.Byte = Byte.Parse( (string)ldapVal);
						break;
					case PropertyType.Currency:
						val.Currency = Decimal.Parse( (string)ldapVal);
						break;
					case PropertyType.Float:
						val.Float = Double.Parse( (string)ldapVal);
						break;
					default:
						// Neimplementovany typ, resp. takova kombinace, neznam
						throw new LdapException("[$ex_ldap_to_gw_val|" + Type + "|" + m_propFormat + "]");
				}
				
			}
			else if( m_propFormat == gwPropFormat.multiVal)
			{
				if( ((int)this.Type & 0x1000) == 0x1000) 
				{
					switch( this.Type)
					{
						case PropertyType.MV_String8:
						case PropertyType.MV_PString8:
							// Vyrobi adresar string referenci - i pro pripad, ze existuje
							// jen jedna hodnota, coz LDAP serializer vraci jako jednoduchy string
							// a ne pole
							if( ldapVal.GetType() == typeof( System.String))
							{
								val.MVString = new string[1];
								val.MVString[0] = (string) ldapVal;
							}
							else
							{
								val.MVString = (string[]) ldapVal;
							}
							break;

						default:
							// Neimplementovany typ, resp. takova kombinace, neznam
							throw new LdapException("[$ex_ldap_to_gw_val|" + Type + "|" + m_propFormat + "]");
					}
				}

			}
			else if( m_propFormat == gwPropFormat.uid2name)
			{
				// Prevedu displayName na UID
				switch( this.Type)
				{
					case PropertyType.UID:
						val.UID = tr.name2uid( (string) ldapVal);
						break;
					default:
						throw new LdapException("[$ex_ldap_to_gw_val|" + Type + "|" + m_propFormat + "]");
				}
			}
			return val;
		}

		/// <summary>
		/// Tag, Type and PropInfo come from Init and are not serialized. Reading them before Init
		/// throws a NullReferenceException.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public int
			Tag
		{
			get
			{
				return m_pInfo.PropTagID;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public PropertyType
			Type
		{
			get
			{
				return m_pInfo.PropType;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public PropertyInfo
			PropInfo
		{
			get
			{
				return m_pInfo;
			}
		}

		/// <summary>
		/// Format atributu
		/// </summary>
		[System.Xml.Serialization.XmlAttribute("translate")]
		public gwPropFormat
			Format
		{
			get
			{
				return m_propFormat;
			}
			set
			{
				m_propFormat = value;
			}
		}

		/// <summary>
		/// GW jmeno atributu
		/// </summary>
		[System.Xml.Serialization.XmlAttribute("name")]
		public string
			PropertyName
		{
			get
			{
				return m_propName;
			}
			set
			{
				m_propName = value;
			}
		}

	}
}
