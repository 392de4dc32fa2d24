/*
 * Each of the four subclasses takes a Property and passes its Tag, Type and Value unchanged to the
 * base constructor of MVContainsEq, Eq, Le or Ge.
 */
using System;
using Dalvavia.Ldap;

namespace Dalvavia.Groupware.LdapExt
{
	public class sMVContainsEq: MVContainsEq
	{
		public sMVContainsEq( Property prop):
			base( prop.Tag, prop.Type, prop.Value)
		{
		}

	}

	public class sEq: Eq
	{
		public sEq( Property prop):
			base( prop.Tag, prop.Type, prop.Value)
		{
		}
	}

	public class sLe: Le
	{
		public sLe( Property prop):
			base( prop.Tag, prop.Type, prop.Value)
		{
		}
	}

	public class sGe: Ge
	{
		public sGe( Property prop):
			base( prop.Tag, prop.Type, prop.Value)
		{
		}
	}
}
