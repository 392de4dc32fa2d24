using System.Collections;

namespace Dalvavia.Groupware.LdapExt
{
	/// <summary>
	/// Builds Groupware filters; with Optimalizations the constant parts are folded away.
	/// </summary>
	public class helperClass
	{
		/// <summary>
		/// Fold Yes/No parts of the built filters.
		/// </summary>
		public static bool Optimalizations = true;

		/// <summary>
		/// And of the given expressions
		/// </summary>
		/// <param name="exprs">BooleanExpression items</param>
		/// <returns>the expression</returns>
		public static BooleanExpression sAnd(ArrayList exprs)
		{
			return fold(exprs, true);
		}

		/// <summary>
		/// Or of the given expressions
		/// </summary>
		/// <param name="exprs">BooleanExpression items</param>
		/// <returns>the expression</returns>
		public static BooleanExpression sOr(ArrayList exprs)
		{
			return fold(exprs, false);
		}

		/// <summary>
		/// negation of the expression
		/// </summary>
		public static BooleanExpression sNot(BooleanExpression expr)
		{
			if (Optimalizations && expr is Yes)
				return new No();
			if (Optimalizations && expr is No)
				return new Yes();
			return new Not(expr);
		}

		/// <summary>
		/// the property has a value
		/// </summary>
		public static BooleanExpression anytimeExists(int tag)
		{
			return new Exists(tag);
		}

		/// <summary>
		/// And (bAnd) or Or of the expressions; Optimalizations drop the neutral constant
		/// and return the absorbing one
		/// </summary>
		private static BooleanExpression fold(ArrayList exprs, bool bAnd)
		{
			ArrayList items = new ArrayList(exprs.Count);
			foreach (BooleanExpression expr in exprs)
			{
				if (expr == null)
					continue;
				bool bNeutral = bAnd ? expr is Yes : expr is No;
				bool bAbsorbing = bAnd ? expr is No : expr is Yes;
				if (Optimalizations && bAbsorbing)
					return expr;
				if (!Optimalizations || !bNeutral)
					items.Add(expr);
			}
			if (Optimalizations && items.Count == 1)
				return (BooleanExpression) items[0];
			if (Optimalizations && items.Count == 0)
				return bAnd ? (BooleanExpression) new Yes() : new No();
			BooleanExpression[] arr = (BooleanExpression[]) items.ToArray(typeof(BooleanExpression));
			return bAnd ? (BooleanExpression) new And(arr) : new Or(arr);
		}
	}

	/// <summary>
	/// always true expression
	/// </summary>
	public class Yes: And
	{
		public Yes():
			base( new BooleanExpression[0])
		{
		}
	}

	/// <summary>
	/// always false expression
	/// </summary>
	public class No: Or
	{
		public No():
			base( new BooleanExpression[0])
		{
		}
	}
}
