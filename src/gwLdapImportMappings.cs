/*
 * Declares internal holder types for LDAP import mappings: original and import attribute names,
 * object class value lists with attribute and key attribute lists, and a list of object classes.
 */
using System.Collections;
using System.Xml.Serialization;
using Dalvavia.Groupware;

namespace Dalvavia.Ldap
{
	internal class LdapImportAttribute
	{
		private string OrigName;
		private string ImportName;
	}

	internal class LdapImportObjClass
	{
		private ArrayList OrigObjectClassValues;
		private ArrayList ImportObjectClassValues;
		private ArrayList Attributes;
		private ArrayList KeyAttributes;
	}

	internal class LdapImportMappings
	{
		private ArrayList LdapImportObjClass;
	}
}
