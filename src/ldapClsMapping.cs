/*
 * Derives LDAP names from dotted Groupware class and property names. gwClassName splits a name
 * into its growing prefixes and builds three parallel hierarchies: Groupware names, LDAP class
 * names headed by "top", and mapping view names. The properties return the last or next-to-last
 * entry of these arrays.
 */
using System;
using System.Xml.Serialization;

namespace Dalvavia.Ldap
{
	public class gwPropertyName
	{
		private string m_ldapName;
		private string m_name;

		public gwPropertyName(string name)
		{
			m_name = name;
			// The LDAP attribute name is the property name with '_' and '.' turned into '-'.
			m_ldapName = gwClassName.capitalizeName(name, '_');
		}

		public string LdapAttributeName	{get{return m_ldapName;}}

		public string GwPropertyName	{get{return m_name;}}
	}

	public class gwClassName
	{
		private string[] m_gwClasses;
		private string[] m_ldapClasses;
		private string[] m_mappClassesViews;
		private string m_name;

		/// <summary>
		/// Throws ArgumentException on an empty name; a null name fails at name.Length.
		/// </summary>
		public gwClassName(string name)
		{
			if (name.Length == 0)
				throw new ArgumentException("Jmeno GW tridy neobsahuje zadne znaky!");
			m_name = name;

			char separatorChar = '.';
			string[] arrGw = name.Split(separatorChar);
			m_gwClasses = new string[arrGw.Length];
			m_ldapClasses = new string[arrGw.Length+1];
			m_ldapClasses[0] = "top";
			m_mappClassesViews = new string[arrGw.Length];

			string fullName = "";
			bool first = true;
			int i=0;
			// For "A.B.C" the Groupware hierarchy is "A", "A.B", "A.B.C", the LDAP hierarchy is
			// "top", "A", "A-B", "A-B-C", and the views are "AView", "A-BView", "A-B-CView".
			foreach (string namePart in arrGw)
			{
				if (first)
					fullName += namePart;
				else
					fullName += separatorChar+namePart;
				m_gwClasses[i++] = fullName;
				first = false;
			}

			i=0;
			foreach (string gwName in m_gwClasses)
			{
				string capGwName = capitalizeName(gwName, separatorChar);
				capGwName = capGwName.Replace('_', 'X'); // slapd uses these chars wrongly
				m_ldapClasses[i+1] = capGwName;
				m_mappClassesViews[i] = capGwName + "View";
				i++;
			}
		}

		/// <summary>
		/// Replaces every '_' and '.' with '-', so "x_y.z" gives "x-y-z".
		/// </summary>
		public static string capitalizeName(string name, char sepChar)
		{
			name = name.Replace('_','-');
			name = name.Replace('.','-');
			return name;
		}


		/// <summary>
		/// The match is exact and case-sensitive against every level, so every class counts as
		/// derived from "top".
		/// </summary>
		public bool isDerivedFrom(string ldapClassName)
		{
			foreach (string cls in m_ldapClasses)
				if (cls == ldapClassName)
					return true;
			return false;
		}

		public string[] GwClassHier		{get{return m_gwClasses;}}
		public string[] LdapClassHier		{get{return m_ldapClasses;}}
		public string[] MappClassViewHier		{get{return m_mappClassesViews;}}
		public string GwClassName		{get{return m_name;}}
		public string LdapClassName		{get{return m_ldapClasses[m_ldapClasses.Length-1];}}
		/// <summary>
		/// The LDAP hierarchy has at least two entries, so for a one-part name the parent is "top".
		/// </summary>
		public string LdapParentClassName		{get{return m_ldapClasses[m_ldapClasses.Length-2];}}
		public string MappViewName		{get{return m_mappClassesViews[m_mappClassesViews.Length-1];}}
		public string MappParentViewName		{get{
													 // A one-part name has only one view, so there is no
													 // parent view and null is returned.
													 if (m_mappClassesViews.Length < 2) 
														 return null;
													 return m_mappClassesViews[m_mappClassesViews.Length-2];
												 }}
	}
}
