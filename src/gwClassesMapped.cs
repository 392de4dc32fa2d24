/*
 * Holds mapped classes with linear lookups by class name and by view name, returning the first
 * match or null. The two-argument Add can refuse a class whose view name is already listed.
 * filterClasses relies on that to turn groupware objects into their distinct mapped classes.
 */
using System.Collections;
using Dalvavia.Groupware;

namespace Dalvavia.Ldap
{
public class gwClassesMapped: ArrayList
{
	public gwClassesMapped( ):base()
	{
	}
	public gwClassesMapped(int nCapacity):base(nCapacity)
	{
	}
	public gwClassMapped findClassByName(string name)
	{
		foreach(gwClassMapped cTmp in this)
		{
			if (cTmp.Name==name) return cTmp;
		}
		return null;
	}
	public gwClassMapped findClassByViewName(string viewName)
	{
		foreach(gwClassMapped cTmp in this)
		{
			if (cTmp.ViewName==viewName) return cTmp;
		}
		return null;
	}

	public int Add(gwClassMapped pMC, bool bCheckDuplicities)
	{
		if (bCheckDuplicities)
		{
			// Duplicates are judged by view name only; a refused class returns -1 instead of an
			// index.
			if (findClassByViewName(pMC.ViewName)==null)
				return base.Add(pMC);
			else return -1;
		}
		return base.Add(pMC);
	}

	/// <summary>
	/// filter classes
	/// </summary>
	/// <param name="pObjs">classes to filter</param>
	/// <returns>filtered classes</returns>
	public gwClassesMapped filterClasses(GWObjectBase[] pObjs)
	{
		gwClassesMapped newMapped= new gwClassesMapped(Count);
		foreach(GWObjectBase n in pObjs)
		{
			gwClassMapped mapp= findClassByName(n.DataClassName);
			// Three objects of one class yield a single entry; objects with no mapped class are
			// skipped.
			if (mapp!=null) newMapped.Add(mapp,true);
		}
		return newMapped;
	}
}
}
