using System.Collections;
using System.Text.RegularExpressions;
using Dalvavia.Groupware;
using Dalvavia.Groupware.LdapExt;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Attribute Value Descriptor object.
	/// </summary>
	public class ldapAttributeValue
	{
		/// <summary>
		/// Information type of mapped LDAP value.
		/// </summary>
		public enum valType
		{
			/// <summary>
			/// Value represents mapped Groupware value.
			/// </summary>
			vtMapped = 0,
			/// <summary>
			/// Value is static string.
			/// </summary>
			vtStatic = 1,
		}

		/// <summary>
		/// Representation of a mapped LDAP value in Groupware Interface objects.
		/// </summary>
		public enum valFormat
		{
			/// <summary>
			/// LDAP attribute value represents one Groupware Interface Property value.
			/// </summary>
			vfOneToOne = 0,		// LDAP attribute value represents one Groupware Interface Property value.
			/// <summary>
			/// LDAP attribute value in contructed from two GWI properties like "Prop1 + space + Prop2"
			/// </summary>
			vfW_W = 1,			// LDAP attribute value in contructed from two GWI properties like "Prop1 + space + Prop2"
			/// <summary>
			/// LDAP attribute value reuqires multiple attributes for hit filtering or represenation as if LDAP attribute were multivalued.
			/// </summary>
			vfMulti = 2,		// LDAP attribute value reuqires multiple attributes for hit filtering or represenation as if LDAP attribute were multivalued.
		}

		private	string			m_vformat;
		private	valType			m_vt;
		private valFormat		m_vf;
		private	ArrayList		m_gwAttrs;
		private	string			m_statValue;

		/// <summary>
		/// Creates new ldapAttributeValue object.
		/// </summary>
		public ldapAttributeValue()
		{
			m_gwAttrs = new ArrayList();
		}

		/// <summary>
		/// Translates LDAP Substrings Filter into SQL LIKE expression.
		/// </summary>
		/// <param name="filter">An ldapFilter object with Substring filter type.</param>
		/// <param name="anyChar">Wildcard character. Substring filter have no standard wildcard character.</param>
		/// <returns>Return SQL LIKE string.</returns>
		public string ldapFiltersubtringToSqlLike(ldapFilter filter, string anyChar)
		{
			// Example with "%": Initial "ab", Any ["c"], Final "d" gives "ab%c%d". Any ["c"] alone
			// gives "%c%". Final "d" alone gives "%d". Nothing present gives "%".
			ldapSubstringsAssertion assert = filter.SubstringsAssertion;
			string value = "";
			if (assert.Initial != null)
			{
				value += assert.Initial + anyChar;
			}
			foreach (string anyPattern in assert.Any)
			{
				if (value == "")
					value = value + anyChar;	// In case Initial substring is empty
				value = value + anyPattern + anyChar;
			}
			if (assert.Final != null)
			{
				if (value == "")
					value = value + anyChar;	// In case Initial substring is empty
				value += assert.Final;
			}
			if (value == "")
				value = value + anyChar;	// In case no substring is present
			return value;						//  thus return wildcard character
		}

		/// <summary>
		/// Translates and constructs full filter representation of the attribute value.
		/// </summary>
		/// <returns>A new boolean expression represeting the contents of the attribute value.</returns>
		public BooleanExpression toGwFilter()
		{
			// Presence test: a static value always exists. vfOneToOne needs tag 0 to exist, vfW_W
			// needs both tags, and vfMulti always matches.
			if (m_vt == valType.vtStatic)
				return new Yes();
			if (m_vf == valFormat.vfOneToOne)
			{
				return helperClass.anytimeExists(GwAttrsTag(0));
			}
			else if (m_vf == valFormat.vfW_W)
			{
				BooleanExpression[] attrFilters = new BooleanExpression[2];
				attrFilters[0] = helperClass.anytimeExists(GwAttrsTag(0));
				attrFilters[1] = helperClass.anytimeExists(GwAttrsTag(1));
				return helperClass.sAnd(new ArrayList(attrFilters));
			}
			else if (m_vf == valFormat.vfMulti)
			{
				return new Yes();
			}

			// Only reached for a format not listed above.
			return null;
		}

		/// <summary>
		/// Translates and constructs filter representation of the attribute value.
		/// </summary>
		/// <param name="attrValue">Filter match value.</param>
		/// <param name="tr">Translation plug-in.</param>
		/// <returns>Returns boolean expression representing the attribute value bound to the given value.</returns>
		/// <exception cref="LdapException">Raised in case of invalid parameter values.</exception>
		public BooleanExpression toGwFilter(string attrValue, valueTranslator tr)
		{
			// A null match value means presence, not equality.
			if (attrValue == null)
				return toGwFilter();

			if (m_vt == valType.vtStatic)
			{
				// Uses string ==, so the match against the static value is exact and
				// case-sensitive.
				if (attrValue == m_statValue)
					return new Yes();
				else
					return new No();
			}
			else if (m_vf == valFormat.vfOneToOne)
			{
				// A property that can't be filtered widens the match to everything rather than
				// excluding objects.
				if (!canBeUsedInFilter(0))
					return new Yes();
				Property[] props = new Property[1];
				decomposeLdapValue(attrValue, props, 0, tr);
				return new sEq(props[0]);
			}
			else if (m_vf == valFormat.vfW_W)
			{
				if (!canBeUsedInFilter(0) | !canBeUsedInFilter(1))
					return new Yes();
				Property[] props = new Property[2];
				// The value is split at its first space, and both halves must match their
				// properties exactly.
				decomposeLdapValue(attrValue, props, 0, tr);
				BooleanExpression[] subfilt = new BooleanExpression[2];
				subfilt[0] = new sEq(props[0]);
				subfilt[1] = new sEq(props[1]);
				return new And(subfilt);
			}
			else if (m_vf == valFormat.vfMulti)
			{
				if (!canBeUsedInFilter(0))
					return new Yes();
				Property[] props = new Property[1];
				decomposeLdapValue(attrValue, props, 0, tr);
				// For vfMulti, a match on any one element of the multivalued property is enough.
				return new sMVContainsEq(props[0]);
			}

			return null;
		}

		/// <summary>
		/// Translates and constructs filter representation of the attribute value based on LDAP Filter object.
		/// </summary>
		/// <param name="filter">LDAP search filter object.</param>
		/// <param name="tr">Translation plug-in.</param>
		/// <returns>Returns boolean expression representing the attribute value bound to the given filter.</returns>
		/// <exception cref="LdapException">Raised in case of invalid parameter values.</exception>
		public BooleanExpression toGwFilter(ldapFilter filter, valueTranslator tr)
		{
			// Compound filters must be broken into their parts before reaching here. Only a single
			// simple assertion is accepted.
			if (filter.Type == ldapFilter.filterType.filterInvalid)
				throw new LdapException("[$ex_unknown_ldap_filter]");
			if (filter.Type == ldapFilter.filterType.filterAND ||
				filter.Type == ldapFilter.filterType.filterNOT ||
				filter.Type == ldapFilter.filterType.filterOR)
				throw new LdapException("[$ex_unexpected_ldap_filter|" + filter.Type + "]");
			// Equality, presence and extensible-match work for every format and value type, so
			// they are handled before the format branches.
			if (filter.Type == ldapFilter.filterType.filterEquality)
				return toGwFilter(filter.AttributeAssertion.Value, tr);
			if (filter.Type == ldapFilter.filterType.filterPresent)
				return toGwFilter();
			if (filter.Type == ldapFilter.filterType.filterExtMatch)
				return new Yes();

			if (m_vt == valType.vtStatic)
			{
				switch (filter.Type)
				{
					case ldapFilter.filterType.filterSubstrings:
						filter.SubstringsAssertion.escapeReqex();
						// Substrings are checked against the static value with ".*" as the
						// wildcard. The pattern is anchored, so the whole string must match.
						Regex reSub = new Regex("^" + ldapFiltersubtringToSqlLike(filter, ".*") + "$");
						Match subMatch = reSub.Match(m_statValue);
						if (subMatch.Success)
							return new Yes();
						return new No();
					case ldapFilter.filterType.filterApproxMatch:
						// Approximate match on a static value means plain containment. The
						// assertion is escaped, so "a.b" matches only a literal "a.b".
						Regex reApprox = new Regex(".*" + Regex.Escape(filter.AttributeAssertion.Value) + ".*");
						Match amMatch = reApprox.Match(m_statValue);
						if (amMatch.Success)
							return new Yes();
						return new No();
					default:
						throw new LdapException("[$ex_unsupp_ldap_filter_stat_val|" + filter.Type + "]");
				}
			}
			else if (m_vf == valFormat.vfOneToOne)
			{
				Property[] props = new Property[1];
				switch (filter.Type)
				{
					case ldapFilter.filterType.filterGreaterOrEqual:
						decomposeLdapValue(filter.AttributeAssertion.Value, props, 0, tr);
						return new sGe(props[0]);
					case ldapFilter.filterType.filterLessOrEqual:
						decomposeLdapValue(filter.AttributeAssertion.Value, props, 0, tr);
						return new sLe(props[0]);
					case ldapFilter.filterType.filterApproxMatch:
						// The "%" wildcards pass through the translator together with the value,
						// so the translated string must keep them.
						decomposeLdapValue("%" + filter.AttributeAssertion.Value + "%", props, 0, tr);
						checkPropStringType(props[0]);
						// Value.ToString also accepts the number properties that
						// checkPropStringType allows.
						return new Like(GwAttrsTag(0), props[0].Value.ToString());
					case ldapFilter.filterType.filterSubstrings:
						decomposeLdapValue(ldapFiltersubtringToSqlLike(filter, "%"), props, 0, tr);
						checkPropStringType(props[0]);
						return new Like(GwAttrsTag(0), props[0].Value.ToString());
					default:
						throw new LdapException("[$ex_unsupp_ldap_filter_mapp_val|" + filter.Type + "|" + m_vf + "]");
				}
			}
			else if (m_vf == valFormat.vfW_W)
			{
				Property[] props = new Property[2];
				switch (filter.Type)
				{
					case ldapFilter.filterType.filterSubstrings:
						// The whole LIKE pattern is split at its first space. "%Ann Sm%" becomes
						// "%Ann" for the first property and "Sm%" for the second, and a hit on
						// either one matches.
						decomposeLdapValue(ldapFiltersubtringToSqlLike(filter, "%"), props, 0, tr);
						checkPropStringType(props[0]);
						checkPropStringType(props[1]);
						BooleanExpression[] substringFilters = new BooleanExpression[2];
						substringFilters[0] = new Like(GwAttrsTag(0), props[0].Value.ToString());
						substringFilters[1] = new Like(GwAttrsTag(1), props[1].Value.ToString());
						return new Or(substringFilters);
					case ldapFilter.filterType.filterApproxMatch:
						decomposeLdapValue("%" + filter.AttributeAssertion.Value + "%", props, 0, tr);
						checkPropStringType(props[0]);
						checkPropStringType(props[1]);
						BooleanExpression[] approxFilters = new BooleanExpression[2];
						approxFilters[0] = new Like(GwAttrsTag(0), props[0].Value.ToString());
						approxFilters[1] = new Like(GwAttrsTag(1), props[1].Value.ToString());
						return new Or(approxFilters);
					default:
						throw new LdapException("[$ex_unsupp_ldap_filter_mapp_val|" + filter.Type + "|" + m_vf + "]");
				}
			}

			// Formats with no branch here, such as vfMulti for range, approx and substring
			// filters, return null.
			return null;
		}

		private	void checkPropStringType(Property prop)
		{
			// LIKE is built from Value.ToString, so only string or number properties are accepted.
			// Anything else throws.
			if (prop.Type != PropertyType.pdpString && prop.Type != PropertyType.pdpNumber)
				throw new LdapException("[$ex_non_string_like|" + prop.Tag + "|" + prop.Type + "]");
		}

		/// <summary>
		/// Constructs gwValues from gwAttribute.Value based on objects' identity and 
		/// current valueTranslator plug-in.
		/// </summary>
		/// <param name="pObj">Referenced Groupware interface object.</param>
		/// <param name="ldapValue">Reference to receive the output LDAP value.</param>
		/// <param name="tr">Translation plug-in.</param>
		/// <param name="nFilledTagsList">Array of tags to be filled with output gwValues.</param>
		/// <returns>Number of tags present in nFilledTagsList that were filled.</returns>
		/// <exception cref="LdapException">Raised in case of invalid parameter values passed.</exception>
		/// <exception cref="GroupwareException">Raised in case Groupware error occured.</exception>
		public	int composeLdapValue(GWObjectBase pObj, out object ldapValue, valueTranslator tr, int[] nFilledTagsList)
		{
			// Cleared first so every path that doesn't assign it returns null.
			ldapValue = null;
			if (m_vt == valType.vtStatic)
			{
				ldapValue = m_statValue;
				// Static values use no gw properties, so the count is 0.
				return 0;
			}
			else if (m_vf == valFormat.vfOneToOne)
			{
				ldapValue = ((gwAttribute) GwAttrsObjs[0]).gwValue2ldapValue(pObj, tr, nFilledTagsList);
				return 1;
			}
			else if (m_vf == valFormat.vfMulti)
			{
				ldapValue = ((gwAttribute) GwAttrsObjs[0]).gwValue2ldapValue(pObj, tr, nFilledTagsList);
				return 1;
			}
			else if (m_vf == valFormat.vfW_W)
			{
				object ga1 = ((gwAttribute) GwAttrsObjs[0]).gwValue2ldapValue(pObj, tr, nFilledTagsList);
				object ga2 = ((gwAttribute) GwAttrsObjs[1]).gwValue2ldapValue(pObj, tr, nFilledTagsList);
				// When both parts are null the result is null, but 2 is still returned because two
				// properties were consumed.
				if (ga1 == null && ga2 == null)
				{
					ldapValue = null;
					return 2;
				}
				if (ga1 == null)
					ga1 = "";
				if (ga2 == null)
					ga2 = "";
				// A missing part becomes empty, so "John" and null give "John " with a trailing
				// space.
				ldapValue = ga1 + " " + ga2;
				return 2;
			}
			return 0;
		}
	
		/// <summary>
		/// Constructs gwValues from gwAttribute.Value, LDAP.Value appropriate to mapping,
		/// object identity and valueTranslator plug-in.
		/// </summary>
		/// <param name="ldapValue">Input LDAP value to be decomposed.</param>
		/// <param name="gwValues">Output Groupware interface properties.</param>
		/// <param name="nIndex">A value to synchronize output group nIndex.</param>
		/// <param name="tr">Translation plug-in.</param>
		/// <returns>Number of gwValues filled.</returns>
		/// <exception cref="LdapException">Raised in case of invalid parameter values passed.</exception>
		public	int decomposeLdapValue(object ldapValue, Property[] gwValues, int nIndex, valueTranslator tr)
		{
			// Returns how many entries it wrote starting at nIndex; callers advance their output
			// position by this count.
			if (m_vt == valType.vtStatic)
			{
				return 0;
			}
			else if (m_vf == valFormat.vfOneToOne)
			{
				setProperty(gwValues, nIndex, 0, ldapValue, tr);
				return 1;
			}
			else if (m_vf == valFormat.vfMulti)
			{
				setProperty(gwValues, nIndex, 0, ldapValue, tr);
				return 1;
			}
			else if (m_vf == valFormat.vfW_W)
			{
				// At most two parts: "Anne Marie Smith" gives "Anne" and "Marie Smith", and "Anne"
				// gives "Anne" and "". ldapValue must be a string here.
				string[] Subvalues = ((string) ldapValue).Split(" ".ToCharArray(), 2 );
				string sVal0 = "";
				if (Subvalues.Length > 0)
					sVal0 = Subvalues[0];
				setProperty(gwValues, nIndex, 0, sVal0, tr);
				// The second part goes to the next output slot, so gwValues needs room for nIndex
				// + 1.
				nIndex++;
				string sVal1 = "";
				if (Subvalues.Length > 1)
					sVal1 = Subvalues[1];
				setProperty(gwValues, nIndex, 1, sVal1, tr);
				return 2;
			}
			return 0;
		}

		private void setProperty(Property[] prop, int nOutIndex, int nPropIndex, object pVal, valueTranslator tr)
		{
			// nOutIndex picks the output slot, and nPropIndex picks which mapped gw attribute
			// supplies the tag, type and translation.
			prop[nOutIndex].Value = ((gwAttribute) GwAttrsObjs[nPropIndex]).ldapValue2gwValue(pVal, tr);
			prop[nOutIndex].Tag = ((gwAttribute) GwAttrsObjs[nPropIndex]).Tag;
			prop[nOutIndex].Type = ((gwAttribute) GwAttrsObjs[nPropIndex]).Type;
		}

		/// <summary>
		/// Returns true if attribute could be used in the filter.
		/// </summary>
		/// <remarks>
		/// Returns true if attribute is propPointer type or it has F_CANREAD3_INPROP flag set.
		/// This check is important because some attributes may have some side effects
		/// that can break the calculation after filter processing. For example one of those
		/// side effect attributes can be dn22. This attribute must be filterable because otherwise
		/// the otszero object would not find and possibly repair broken configuration object. However
		/// Filtering mechanizm can't work properly with this attribute assuming its value is a part
		/// of the resultset. Skipping this filter can cause some objects don't fit the filter but
		/// it isn't clear what is worse.
		/// </remarks>
		/// <param name="nAttr"></param>
		/// <returns></returns>
		public	bool canBeUsedInFilter(int nAttr)
		{
			gwAttribute Attr = (gwAttribute) GwAttrsObjs[nAttr];
			// The masked value must equal the whole flag, so every bit of F_CANREAD3_INPROP has to
			// be set.
			return (Attr.PropInfo.PropTypeFunc == PTF.propPointer || ((Attr.PropInfo.PropType & PropertyType.F_CANREAD3_INPROP) == PropertyType.F_CANREAD3_INPROP));
		}

		/// <summary>
		/// Returns tag of gwAttribute[nAttr]
		/// </summary>
		/// <param name="nAttr"></param>
		/// <returns>integer value</returns>
		/// <exception cref="Dalvavia.Ldap.LdapException">Raised in case of invalid parameter values.</exception>
		public	int	GwAttrsTag(int nAttr)
		{
			// nAttr must be within GwAttrsObjs. ArrayList throws ArgumentOutOfRangeException
			// otherwise.
			return ((gwAttribute) m_gwAttrs[nAttr]).Tag;
		}
		
		/// <summary>
		/// Returns the list of Groupware attributes participating in the mapping.
		/// </summary>
		[System.Xml.Serialization.XmlArrayItem("gwProperty", typeof (Dalvavia.Ldap.gwAttribute))]
		[System.Xml.Serialization.XmlArray("gwProperties")]
		public	ArrayList	GwAttrsObjs
		{
			get	{ return m_gwAttrs; }
			set	{ m_gwAttrs = value; }
		}

		/// <summary>
		/// Possible format of the LDAP attribute value to represent one or more Groupware objects' properties with .
		/// </summary>
		[System.Xml.Serialization.XmlAttribute("valueType")]
		public	valType		ValType
		{
			get	{ return m_vt; }
			set	{ m_vt = value; }
		}

		/// <summary>
		/// Format of the LDAP value to be filled with values from one or more possible Groupware properties.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute("mappedValueFormat")]
		public	valFormat		ValFormat
		{
			get	{ return m_vf; }
			set	{ m_vf = value; }
		}

		/// <summary>
		/// Format of the LDAP value in VB syntax.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute("mappedValueStringFormat")]
		public	string			ValFormatStr
		{
			get	{ return m_vformat; }
			set	{ m_vformat = value; }
		}

		/// <summary>
		/// Returns and sets static string substituted for a LDAP value.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute("staticValueValue")]
		public	string		StaticValue
		{
			get { return m_statValue; }
			set { m_statValue = value; }
		}
	} // class ldapAttributeValue
} // namespace Dalvavia.Ldap
