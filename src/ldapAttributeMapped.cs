using System.Collections;
using System.Xml.Serialization;
using Dalvavia.Groupware;
using Dalvavia.Groupware.LdapExt;

namespace Dalvavia.Ldap
{
	/// <summary>
	/// Represents mapping of one Ldap attribute to a set of attribute-value pairs.
	/// </summary>
	public class ldapAttributeMapped
	{
		/// <summary>
		/// Specifies access for a mapped LDAP value.
		/// </summary>
		/// <remarks>Object atributes can't be read or written separately. Class always is a part.</remarks>
		public enum		valAccess
		{
			/// <summary>
			/// Value can be read and returned within an LDAP query response.
			/// </summary>
			vaRead		= 0x01,
			/// <summary>
			/// Value can be written from an LDAP query request.
			/// </summary>
			vaWrite		= 0x02,
			/// <summary>
			/// Value can be read and written within a query.
			/// </summary>
			vaReadWrite	= 0x03,
		}
		/// <summary>
		/// Cached parse of m_attrName, built on first read of AttributeDescription.
		/// </summary>
		private	ldapAttributeDescription		m_pAD;
		private	string							m_attrName;
		private	ldapAttributeMapped.valAccess	m_va;
		private	bool							m_bIsRdnPart;
		private	ArrayList						m_attrVals;

		/// <summary>
		/// Creates an empty ldapAttributeMapped object.
		/// </summary>
		public	ldapAttributeMapped()
		{
			m_attrVals = new ArrayList(1);
		}

		/// <summary>
		/// Creates an ldapAttributeMapped object with given attribute name.
		/// </summary>
		/// <param name="name">An LDAP attribur name.</param>
		public	ldapAttributeMapped(string name) : this()
		{
			Name = name;
		}
		
		/// <summary>
		/// Compares two ldapAttributeMapped objects.
		/// </summary>
		/// <param name="obj">Object to copare this object with.</param>
		/// <returns>If object passed is not referencing an ldapAttributeMapped object
		/// or does not referece the exact same attribute name as this one, returns false.
		/// Returns true otherwise.</returns>
		public	override bool	Equals(object obj)
		{
			// GetType must match exactly, so a subclass instance never equals a base instance with
			// the same name.
			if (obj == null ||
				GetType() != obj.GetType())
				return false;
			ldapAttributeMapped TartgetAttr = (ldapAttributeMapped) obj;
			// Only the names are compared, with string.Equals, which is case-sensitive. Values and
			// access flags are ignored.
			return TartgetAttr.m_attrName.Equals(m_attrName);
		}

		/// <summary>
		/// Gets or sets the name of the LDAP attribute.
		/// </summary>
		/// <remarks>This attribute can't be changed if attach of the mapping has been made.</remarks>
		[System.Xml.Serialization.XmlAttribute("name")]
		public	string	Name
		{
			get	{ return m_attrName; }
			// Clears the cached parse so the next read of AttributeDescription reparses the new
			// name.
			set	{ m_attrName = value; m_pAD = null; }
		}

		/// <summary>
		/// Returns parsed LDAP attribute name.
		/// </summary>
		[XmlIgnore]
		public	ldapAttributeDescription	AttributeDescription
		{
			get
			{ 
				if (m_pAD == null)
					m_pAD = new ldapAttributeDescription(m_attrName);
				return m_pAD;
			}
		}

		/// <summary>
		/// Returns a new instance of the attribute.
		/// </summary>
		/// <returns>A new ldapAttribute instance with the name of the mapped attribute
		/// and valueType derived from gwAttr format of the class.</returns>
		public	ldapAttribute Clone()
		{
			// Only the name is carried over; mapped values and access flags are not.
			return new ldapAttribute(m_attrName);
		}

		/// <summary>
		/// Returns list of an ldapAttributeValue objects that are various
		/// options applicable for resulting LDAP attribute.
		/// </summary>
		/// <remarks>An object mapped to an ldapAttributeMapped may have one or possibly
		/// many ldapAttributeValues in this array. All of them are possible
		/// representations of the same mapped attribbyte.</remarks>
		[XmlArray("ldapAttributeValues")]
		[XmlArrayItem("ldapAttributeValue", typeof(ldapAttributeValue))]
		public	ArrayList	AttributeVals { get { return m_attrVals; } }

		/// <summary>
		/// Returns number of gw properties used by the attribute.
		/// </summary>
		[XmlIgnore]
		public int	GwPropsCount
		{
			get
			{
				// Example: one vfW_W value with 2 gw attributes and one vfOneToOne with 1 gives 3.
				// decomposeLdapValues sizes its buffer from this total.
				int nRes = 0;
				foreach (ldapAttributeValue oValues in m_attrVals)
					nRes += oValues.GwAttrsObjs.Count;
				return nRes;
			}
		}

		/// <summary>
		/// Returns a BooleanExpression object representing filter the given value array is expected to match.
		/// </summary>
		/// <remarks>Attaching this boolean expression to ldapJobs's InitialFilter
		/// will filter in all the objects matching the value.</remarks>
		/// <param name="attributeValues">String Array of values to match the object's attribute content.</param>
		/// <param name="tr">A reference to Value translator plug-in.</param>
		/// <param name="bOr">Determines whether to implymore than one values to match expected content with OR instead of AND.</param>
		/// <returns>A new object representing Groupware filter composited from the given ldap values.</returns>
		public	BooleanExpression toGwFilter(string[] attributeValues, valueTranslator tr, bool bOr)
		{
			// Each LDAP value gets one subfilter that ORs all alternative mappings. The subfilters
			// are then ORed or ANDed by bOr. For values x and y, mappings A and B, and bOr false,
			// the result is (A(x) or B(x)) and (A(y) or B(y)).
			ArrayList arSubfilter = new ArrayList(attributeValues.Length);
			foreach (string aValue in attributeValues)
			{
				ArrayList arSubSubFilters = new ArrayList(m_attrVals.Count);
				foreach (ldapAttributeValue oValue in m_attrVals)
					arSubSubFilters.Add(oValue.toGwFilter(aValue, tr));
				arSubfilter.Add(helperClass.sOr(arSubSubFilters));
			}
			if (bOr)
				return helperClass.sOr(arSubfilter);
			return helperClass.sAnd(arSubfilter);
		}

		/// <summary>
		/// Return a BooleanExpression object representng the given save search filter.
		/// </summary>
		/// <param name="filter">An ldapFilter object with Equlity match attribute description.</param>
		/// <param name="tr">A reference to value translator plug-in.</param>
		/// <returns>A new object representing Groupware filter composited from the attribute values.</returns>
		public BooleanExpression toGwFilter(ldapFilter filter, valueTranslator tr)
		{
			// The mapped values are alternative representations, so a match on any one of them is
			// enough.
			ArrayList arSubfilter = new ArrayList(m_attrVals.Count);
			foreach (ldapAttributeValue oValues in m_attrVals)
			{
				arSubfilter.Add(oValues.toGwFilter(filter, tr));
			}

			return helperClass.sOr(arSubfilter);
		}

		/// <summary>
		/// Composes ldapValue list for mapped attribbute from Groupware
		/// properties specified by the list of tags passed.
		/// </summary>
		/// <remarks>
		/// This method invokes ldapAttributeValue::composeLdapValue for all the values mapped to this
		/// attribute.
		/// </remarks>
		/// <param name="pObj">The reference to Groupware object to compose ldap value of.</param>
		/// <param name="tr">A reference to value translator plug-in.</param>
		/// <param name="nFilledTagsList">Array to store the tags of resulting attributes in.</param>
		/// <returns>An array of resulting ldap values.</returns>
		/// <exception cref="Dalvavia.Ldap.LdapException">Raised in case of invalid parameter values.</exception>
		/// <exception cref="Dalvavia.Groupware.GroupwareException">Raised in case Groupware error occured.</exception>
		public	object[]	composeLdapValues(GWObjectBase pObj, valueTranslator tr, int[] nFilledTagsList)
		{
			ArrayList oManyValues = new ArrayList(m_attrVals.Count);
			object apValue;
			foreach (ldapAttributeValue oValue in m_attrVals)
			{
				// nFilledTagsList is shared by every mapped value, so all of them report into the
				// same array.
				oValue.composeLdapValue(pObj, out apValue, tr, nFilledTagsList);
				if (apValue != null)
				{
					// Strings and string arrays are flattened into one list. Byte arrays are added
					// one per element. A value of any other type is dropped silently.
					if (apValue.GetType() == typeof(string))
						oManyValues.Add(apValue);
					else if (apValue.GetType() == typeof(string[]))
						oManyValues.AddRange((string[]) apValue);
					else if (apValue.GetType() == typeof(byte[][]))
						oManyValues.AddRange((byte[][]) apValue);
				}
			}
			return (object[]) oManyValues.ToArray(typeof(object));
		}

		/// <summary>
		/// Sets a set of gwProperties to the given object according to
		/// the mapped ldap value array and current valueTranslator plug-in.
		/// </summary>
		/// <remarks>hese are utility methods and provoded sort of quick and dirty implementation
		/// for those who are not intersted in details of atrribute mapping.</remarks>
		/// <param name="ldapValues">The LDAP values to decompose.</param>
		/// <param name="pObj">A referebce to object to store decomposed gw values in.</param>
		/// <param name="tr">A reference to value translator plug-in.</param>
		/// <exception cref="Dalvavia.Ldap.LdapException">Raised in case of invalid parameter values.</exception>
		/// <exception cref="Dalvavia.Groupware.GroupwareException">Raised in case Groupware error occured.</exception>
		public	void	decomposeLdapValues(string[] ldapValues, GWObjectBase pObj, valueTranslator tr)
		{
			// Decomposition happens fully before anything is set on pObj, so a translation failure
			// leaves pObj unchanged.
			Property[] values = decomposeLdapValues(ldapValues, tr);
			pObj.SetProperties(values);
		}

		/// <summary>
		/// Decomposes LDAP value into set of gwProperties appropriate to the mapping.
		/// </summary>
		/// <remarks>
		/// This method invokes ldapAttributeValue::decomposeLdapValue to decompose every LDAP value
		/// in the given array iteratively.
		/// </remarks>
		/// <param name="ldapValues">The array of LDAP values to decompose.</param>
		/// <param name="tr">A reference to value translator plug-in.</param>
		/// <returns>An array of decomposed values.</returns>
		/// <exception cref="Dalvavia.Ldap.LdapException">Raised in case of invalid parameter values.</exception>
		public	Property[] decomposeLdapValues(string[] ldapValues, valueTranslator tr)
		{
			int nNumDecomposedValues = 0;
			// This is an upper bound; static values fill nothing, and the loop may stop early. The
			// array is trimmed below.
			Property[] values = new Property[GwPropsCount];
			int nNumIterations = 0;
			bool bStopIterations = false;

			foreach (ldapAttributeValue oValues in m_attrVals)
			{
				object oValue = null;
				// Mapped values consume LDAP values in order, one each. The first vfMulti takes
				// all remaining values and ends the loop. With [OneToOne, Multi] and
				// ["a","b","c"], OneToOne gets "a" and Multi gets ["b","c"].
				if (oValues.ValFormat == ldapAttributeValue.valFormat.vfMulti)
				{
					// nNumIterations never exceeds the array length here, so an empty array is
					// allowed once every value has been consumed.
					oValue = new string[ldapValues.Length - nNumIterations];
					for (int i = nNumIterations; i < ldapValues.Length; i++)
						((string[]) oValue)[i - nNumIterations] = ldapValues[i];
					bStopIterations = true;
				}
				else
				{
					// Fewer LDAP values than single-value mappings: the rest stay unset instead of
					// failing.
					if (nNumIterations > ldapValues.Length - 1)
						break;
					oValue = ldapValues[nNumIterations];
				}
				// Each call writes starting at the running count, so properties from successive
				// mappings pack without gaps.
				nNumDecomposedValues += oValues.decomposeLdapValue(oValue, values, nNumDecomposedValues, tr);
				// Static values still consume one LDAP value, even though they produce no
				// properties.
				nNumIterations++;
				if (bStopIterations)
					break;
			}

			// Copy only the filled entries, so callers never see the unused tail of the buffer.
			Dalvavia.Groupware.Property[] res = new Dalvavia.Groupware.Property[nNumDecomposedValues];
			for (nNumIterations = 0; nNumIterations < nNumDecomposedValues; nNumIterations++)
				res[nNumIterations] = values[nNumIterations];

			return res;
		}

		/// <summary>
		/// Gets or sets whether the attribute is a part of ldap object's RDN.
		/// </summary>
		/// <remarks>
		/// This value is calculated upon mapping of a dynamic attribute within an ldap query
		/// allocating dn attributes mapped with a class. The attributes that are allocated are then
		/// marked as a part of RN on an object and if any request is made upon this object in the
		/// current transaction, the RDN part of the attribbute is translated into a corresponding gw
		/// value and filtering is made upon these values combined with the objects existence. If needed
		/// attributes are not found, dn22, dnJoin and owner attributes are added to the request
		/// and filtered out later.
		/// </remarks>
		[XmlIgnore]
		public	bool	isRdnPart
		{
			get { return m_bIsRdnPart; }
			set { m_bIsRdnPart = value; }
		}

		/// <summary>
		/// Gets or sets the LDAP value read/write/readWrite status.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute("valueAccess")]
		public	ldapAttributeMapped.valAccess		ValAccess
		{
			get	{ return m_va; }
			set	{ m_va = value; }
		}

		/// <summary>
		/// Returns a string representation of ldapAttributeMapped.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return "ldapAttribute " + Name;
		}
	}
}
