namespace Dalvavia.Ldap
{
	/**
	* Class to handle a list of attributes.
	*/
	public class AttributeList : System.Collections.ArrayList {
		public AttributeList():base() {}
		public AttributeList(int capacity) : base(capacity) {}
		public AttributeList(System.Collections.ICollection c) : base(c) { }

		/**
		* @brief - Finds an attribute within a record given its name.
		* @param[in] attributeName - Attribute name to search from the set.
		* @return - Returns the ldapAttributeMapped if found. Otherwise it returns a null value.
		*/
		public ldapAttributeMapped findAtribute(string attributeName) {

			// Returns the first match only; == compares names case-sensitively, so "cn" does not
			// find "CN".
			foreach (ldapAttributeMapped attr in this) {
				if (attr.Name == attributeName) {
					return attr;
				}
			}

			return null;
		}

		/**
		* @brief - Generates a list of attribute tags, which will go on the toEncode Buffer of every element.
		* @return - Returns an array body which will then act as a parameter on every element to get username details. 
		*/
		public System.Collections.ArrayList getSelectablePropertyTags() {
			System.Collections.ArrayList ar = new System.Collections.ArrayList(30);

			// Collects tags only from attributes that are not virtual, not array-typed and have a
			// non-zero tag. Duplicate tags are kept.
			foreach (ldapAttributeMapped ma in this) {
				foreach (ldapAttributeValue av in ma.AttributeVals) {
					foreach (Dalvavia.Ldap.gwAttribute attr in av.GwAttrsObjs) {

						if (((int)attr.Type & (int)Dalvavia.Groupware.PropType.virt) != (int)Dalvavia.Groupware.PropType.virt
							&& ((int)attr.PropInfo.PropTypeFunc & (int)Dalvavia.Groupware.PropTypeFunc.array) != (int)Dalvavia.Groupware.PropTypeFunc.array
							&& attr.Tag != 0) {

							ar.Add(attr.Tag);

						} //if
					} //foreach attr
				} //foreach av
			} //foreach ma

			return ar;

		} //getSelectablePropertyTags

		public void RemoveSelectedAttrs(ldapAttributeMapped.valAccess attrAcces) {
			System.Collections.ArrayList al = new System.Collections.ArrayList();
			// Matches are gathered first because removing from the list while enumerating it
			// throws InvalidOperationException.
			foreach (ldapAttributeMapped cur in this) {
				if (cur.ValAccess == attrAcces) {
					al.Add(cur);
				}
			}
			foreach (ldapAttributeMapped attr in al) {
				this.Remove(attr);
			}
		}
	} //AttributeList
}
