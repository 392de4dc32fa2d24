/*
 * Checks, through xUnit theories, how LDAP filters and values become groupware filters and
 * property values and back, and how the LDAP model parses DNs and filters, evaluates filters on an
 * entry, tokenizes configuration lines and derives LDAP class names. MappingRuleTests takes the
 * Work fixture of the "work" collection, opens a session and a value translator for each test, and
 * builds attributes and values on the fly with small helpers. Its write test first copies the
 * database, so the shared sample stays unchanged for the other tests. ModelRuleTests needs no
 * groupware: it drives the parsers and helperClass directly and restores helperClass's static
 * switch after each case.
 */
using System;
using System.Collections;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Dalvavia.Groupware;
using Dalvavia.Groupware.LdapExt;
using Dalvavia.Ldap;
using Xunit;
using static Dalvavia.Ldap.gwAttribute.gwPropFormat;
using static Dalvavia.Ldap.ldapAttributeValue.valFormat;
using static libLdapNet.Tests.Work;

namespace libLdapNet.Tests
{
	/// <summary>the rules the backend rests on: filters and values between LDAP and the Groupware</summary>
	[Collection("work")]
	public class MappingRuleTests
	{
		private Work w;
		private GWSession ses;
		private valueTranslator tr;
		/// <summary>
		/// The fixture is shared by the whole collection, but the session and translator are new
		/// with each instance, which xUnit creates for each test case.
		/// </summary>
		public MappingRuleTests(Work work) { w = work; ses = w.Ses(); tr = new valueTranslator(ses); }

		/// <summary>
		/// Builds a gwAttribute for the property name and format and calls Init last, on the given
		/// session or the fixture's; passing a session lets the write test bind the attribute to a
		/// copied database.
		/// </summary>
		private gwAttribute Attr(string prop, gwAttribute.gwPropFormat f, GWSession s = null)
		{
			gwAttribute a = new gwAttribute();
			a.PropertyName = prop;
			a.Format = f;
			a.Init(s ?? ses);
			return a;
		}

		/// <summary>
		/// Builds a value of the format with one attribute per space-separated property name, in
		/// that order: "PR_GIVEN_NAME PR_SURNAME" gives two. vfMulti values get multiVal attributes
		/// and every other format gets noFormat.
		/// </summary>
		private ldapAttributeValue Value(ldapAttributeValue.valFormat f, string props)
		{
			ldapAttributeValue v = new ldapAttributeValue();
			v.ValFormat = f;
			foreach (string p in props.Split(' '))
				v.GwAttrsObjs.Add(Attr(p, f == vfMulti ? multiVal : noFormat));
			return v;
		}

		/// <summary>
		/// Fetches an object by its UID text, from the fixture's session unless another is given.
		/// </summary>
		private GWObjectBase Obj(string uid, GWSession s = null) { return (s ?? ses).GetObject((UID)uid); }

		/// <summary>
		/// Each row maps a filter through the GW.CONTACT class of the demo mappings. Tests on
		/// objectClass, description and extensible matches fold to constants, and the constants
		/// then drop out of AND and OR. For example, the objectClass and description branches
		/// vanish from the last compound row, leaving only the sn test.
		/// </summary>
		[Theory]
		[InlineData("(sn=Novak)", "[40] = 'Novak'")]
		[InlineData("(sn=No*v*k)", "[40] LIKE 'No%v%k'")]
		[InlineData("(sn=*)", "[40] EXISTS")]
		[InlineData("(sn~=ova)", "[40] LIKE '%ova%'")]
		[InlineData("(sn>=N)", "[40] >= 'N'")]
		[InlineData("(sn<=N)", "[40] <= 'N'")]
		[InlineData("(objectClass=person)", "TRUE")]
		[InlineData("(objectClass=groupOfNames)", "FALSE")]
		[InlineData("(objectClass=*)", "TRUE")]
		[InlineData("(objectClass=*OrgPerson)", "TRUE")]
		[InlineData("(objectClass=*group*)", "FALSE")]
		[InlineData("(objectClass~=org)", "TRUE")]
		[InlineData("(description=x)", "FALSE")]
		[InlineData("(!(description=x))", "TRUE")]
		[InlineData("(!(sn=Novak))", "NOT [40] = 'Novak'")]
		[InlineData("(&(objectClass=person)(|(sn=Novak)(description=x)))", "[40] = 'Novak'")]
		[InlineData("(cn:dn:=x)", "TRUE")]
		public void LdapFilterBecomesGroupwareFilterOfTheClass(string filter, string gw)
		{
			gwClassMapped contact = w.Config.MappingsCollection.DefaultMappings.Classes.findClassByName("GW.CONTACT");
			// The expression's ToString is compared, so the rows pin its exact spacing and
			// parentheses.
			Assert.Equal(gw, contact.toExpression(new ldapFilter(filter), tr).ToString());
		}

		/// <summary>
		/// With vfW_W the cn value is split at the space across the two properties. An equality
		/// needs both parts to match, while a substring row gives an OR of LIKE tests. A vfMulti
		/// value is tested with CONTAINS, and its presence test folds to TRUE.
		/// </summary>
		[Theory]
		[InlineData(vfW_W, "(cn=Jan Novak)", "([41] = 'Jan' AND [40] = 'Novak')")]
		[InlineData(vfW_W, "(cn=*)", "([41] EXISTS AND [40] EXISTS)")]
		[InlineData(vfW_W, "(cn=Jan N*)", "([41] LIKE 'Jan' OR [40] LIKE 'N%')")]
		[InlineData(vfMulti, "(mail=eva@example.net)", "[44] CONTAINS eva@example.net")]
		[InlineData(vfMulti, "(mail=*)", "TRUE")]
		public void ValueFormatGivesItsGroupwareFilter(ldapAttributeValue.valFormat f, string filter, string gw)
		{
			// vfW_W rows get the two-property value, and the other rows get the single PR_EMAILS
			// value.
			Assert.Equal(gw, Value(f, f == vfW_W ? "PR_GIVEN_NAME PR_SURNAME" : "PR_EMAILS").toGwFilter(new ldapFilter(filter), tr).ToString());
		}

		/// <summary>
		/// Each row composes the LDAP value from object {0201} and decomposes it back, so the round
		/// trip must lose nothing; Text joins the items of a multi value with '|'.
		/// </summary>
		[Theory]
		[InlineData(vfOneToOne, "PR_SURNAME", "Novak")]
		[InlineData(vfW_W, "PR_GIVEN_NAME PR_SURNAME", "Jan Novak")]
		[InlineData(vfMulti, "PR_EMAILS", "jan.novak@example.com|jnovak@example.org")]
		public void ValueFormatComposesAndDecomposesTheProperties(ldapAttributeValue.valFormat f, string props, string ldap)
		{
			GWObjectBase jan = Obj("{0201}");
			ldapAttributeValue v = Value(f, props);
			object o;
			v.composeLdapValue(jan, out o, tr, null);
			Assert.Equal(ldap, Text(o));
			// Two slots are enough, since no row maps more than two properties.
			Property[] p = new Property[2];
			// decomposeLdapValue fills p from index 0 and returns how many properties it wrote,
			// which must equal the attribute count. Multi values go in as a string array and the
			// others as one string.
			Assert.Equal(v.GwAttrsObjs.Count, v.decomposeLdapValue(f == vfMulti ? ldap.Split('|') : (object)ldap, p, 0, tr));
			// Each decomposed property must equal what the object holds under the same tag.
			for (int i = 0; i < v.GwAttrsObjs.Count; i++)
				Assert.Equal(Text(jan.GetProperty(p[i].Tag).Untyped), Text(p[i].Value.Untyped));
			// a distribution list has neither a given name nor a surname: no value
			v.composeLdapValue(Obj("{0301}"), out o, tr, null);
			Assert.Null(o);
		}

		/// <summary>
		/// Each row converts one property of one object to LDAP form and back. A null expected
		/// value means the object yields no LDAP value, as for PR_AGE of {0203}. Dates come out as
		/// yyyyMMddHHmmssZ, and with uid2name a UID comes out as a name.
		/// </summary>
		[Theory]
		[InlineData("PR_SURNAME", noFormat, "{0201}", "Novak")]
		[InlineData("PR_AGE", noFormat, "{0201}", "45")]
		[InlineData("PR_AGE", noFormat, "{0203}", null)]
		[InlineData("PR_BIRTHDAY", noFormat, "{0201}", "19800517000000Z")]
		[InlineData("PR_OWNER", noFormat, "{0201}", "{0102}")]
		[InlineData("PR_EMAILS", multiVal, "{0204}", "eva.mala@example.com|eva@example.net")]
		[InlineData("PR_OWNER", uid2name, "{0203}", "admin")]
		public void GwAttributeConvertsItsFormatBothWays(string prop, gwAttribute.gwPropFormat f, string uid, string ldap)
		{
			gwAttribute a = Attr(prop, f);
			GWObjectBase o = Obj(uid);
			Assert.Equal(ldap, Text(a.gwValue2ldapValue(o, tr, null)));
			// Only a non-null value can be converted back, and multiVal rows pass the split array.
			if (ldap != null)
				Assert.Equal(Text(o.GetProperty(a.Tag).Untyped), Text(a.ldapValue2gwValue(f == multiVal ? ldap.Split('|') : (object)ldap, tr).Untyped));
		}

		[Fact]
		public void BinaryCertificatesGoOutAsTheirDer()
		{
			// multiValBinCert yields an object array holding one byte array per certificate.
			// Assert.Single demands exactly one, and loading it as an X509 certificate shows the
			// bytes are DER.
			object[] der = (object[])Attr("PR_CERTIFICATES", multiValBinCert).gwValue2ldapValue(Obj("{0204}"), tr, null);
			Assert.Contains("CN=Eva Mala", X509CertificateLoader.LoadCertificate((byte[])Assert.Single(der)).Subject);
		}

		/// <summary>
		/// TOP rows list the direct members of list {0301}; EXPANDED rows replace the nested
		/// Developers list with its own members. The e-mail row ends in an empty item, because
		/// Developers, the third top member, has no address.
		/// </summary>
		[Theory]
		[InlineData("PR_DLIST_EMAILS-TOP", "jan.novak@example.com|office@example.com|")]
		[InlineData("PR_DLIST_DISPLAY_NAMES-TOP", "Jan Novak|Office|Developers")]
		[InlineData("PR_DLIST_UIDS-TOP", "{0201}|{0000}|{0302}")]
		[InlineData("PR_DLIST_DISPLAY_NAMES-EXPANDED", "Jan Novak|Office|Karel Dvorak|Petra Svobodova")]
		[InlineData("PR_DLIST_UIDS-EXPANDED", "{0201}|{0000}|{0203}|{0202}")]
		public void DistributionListPropertiesGiveTopOrExpandedMembers(string prop, string ldap)
		{
			Assert.Equal(ldap, Text(Attr(prop, multiVal).gwValue2ldapValue(Obj("{0301}"), tr, null)));
		}

		/// <summary>
		/// Writes one to four addresses as the top members of list {0301}, then reads them back
		/// through a fresh session on a copy of the written file. The value must therefore have
		/// reached the file.
		/// </summary>
		[Theory]
		[InlineData("a@x.cz")]
		[InlineData("a@x.cz|b@x.cz")]
		[InlineData("a@x.cz|b@x.cz|c@x.cz|d@x.cz")]
		public void DistributionListTopMembersWritten(string mails)
		{
			// A private copy keeps the shared sample database unchanged for the other tests.
			GWSession s = w.Ses(w.CopyDb("dlist"));
			gwAttribute a = Attr("PR_DLIST_EMAILS-TOP", multiVal, s);
			GWObject team = (GWObject)Obj("{0301}", s);
			// The object is opened with BeginWrite before the property is built, and CommitWrite
			// stores it.
			team.BeginWrite();
			// one value comes as a plain string
			a.constructComplexPropertyGw(mails.Contains('|') ? mails.Split('|') : (object)mails, team);
			team.CommitWrite();
			Assert.Equal(mails, Text(a.constructComplexPropertyLdap(Obj("{0301}", w.Ses(w.CopyDb("dlist2", w.Dir + "dlist.xml"))))));
		}
	}

	/// <summary>the rules of the LDAP model and the configuration library</summary>
	public class ModelRuleTests
	{
		/// <summary>
		/// Operands are given as Y (Yes), N (No) or E (an Eq on 40). With optimisation, constants
		/// fold: "E N E" under and gives FALSE, a single remaining operand comes back without
		/// parentheses, and an empty list gives TRUE for and and FALSE for or. Without optimisation
		/// the constants stay, so "Y E" gives "(TRUE AND [40] = 'x')".
		/// </summary>
		[Theory]
		[InlineData(true, "and", "Y E", "[40] = 'x'")]
		[InlineData(true, "and", "E N E", "FALSE")]
		[InlineData(true, "and", "", "TRUE")]
		[InlineData(true, "and", "E E", "([40] = 'x' AND [40] = 'x')")]
		[InlineData(true, "or", "N E", "[40] = 'x'")]
		[InlineData(true, "or", "E Y", "TRUE")]
		[InlineData(true, "or", "", "FALSE")]
		[InlineData(true, "not", "Y", "FALSE")]
		[InlineData(true, "not", "N", "TRUE")]
		[InlineData(true, "not", "E", "NOT [40] = 'x'")]
		[InlineData(false, "and", "Y E", "(TRUE AND [40] = 'x')")]
		[InlineData(false, "or", "N", "(FALSE)")]
		[InlineData(false, "not", "N", "NOT FALSE")]
		public void HelperClassFoldsConstantsOnlyWithOptimalizations(bool opt, string op, string items, string res)
		{
			// Operands are built in the order of the items, and RemoveEmptyEntries turns "" into
			// an empty list.
			ArrayList l = new ArrayList();
			foreach (string i in items.Split(' ', StringSplitOptions.RemoveEmptyEntries))
				l.Add(i == "Y" ? new Yes() : i == "N" ? (BooleanExpression)new No() : new Eq(40, "x"));
			// Optimalizations is static, so the finally below sets it back to true even when a
			// call throws, keeping the default for later tests.
			helperClass.Optimalizations = opt;
			BooleanExpression e;
			try { e = op == "and" ? helperClass.sAnd(l) : op == "or" ? helperClass.sOr(l) : helperClass.sNot((BooleanExpression)l[0]); }
			finally { helperClass.Optimalizations = true; }
			Assert.Equal(res, e.ToString());
			// A folded constant must be the Yes or No type itself, not merely an expression that
			// prints TRUE or FALSE.
			if (opt && res == "FALSE")
				Assert.IsType<No>(e);
			if (opt && res == "TRUE")
				Assert.IsType<Yes>(e);
		}

		/// <summary>
		/// Each row gives a DN, its normal form from ToString2, and the values of the first RDN's
		/// AVAs joined by '|'. Spaces around separators are dropped, and ';' is read as a separator
		/// and printed as ','. Hex escapes are decoded, while characters that need escaping are
		/// printed escaped again.
		/// </summary>
		[Theory]
		[InlineData("cn=Jan Novak , ou=Global contacts;dc=x", "cn=Jan Novak,ou=Global contacts,dc=x", "Jan Novak")]
		[InlineData(@"cn=a\,b\+c\\d\""e,dc=x", @"cn=a\,b\+c\\d\""e,dc=x", @"a,b+c\d""e")]
		[InlineData(@"cn=\4a\61n+sn=\c4\8c", "cn=Jan+sn=Č", "Jan|Č")]
		[InlineData(@"cn=\ x\ ", @"cn=\ x\ ", " x ")]
		[InlineData(@"cn=\#x", @"cn=\#x", "#x")]
		[InlineData("cn=#04034a616e", "cn=#04034a616e", "Jan")]
		[InlineData("2.5.4.3=x", "2.5.4.3=x", "x")]
		[InlineData("", "", "")]
		public void DnParsedWithEscapes(string dn, string normal, string firstRdnValues)
		{
			ldapDN d = new ldapDN(dn);
			Assert.Equal(normal, d.ToString2());
			// An empty DN has no RDNs, so its row expects "".
			Assert.Equal(firstRdnValues, d.RDNs.Count == 0 ? "" : Text(((ldapRDN)d.RDNs[0]).AVAs.Cast<ldapAVA>().Select(a => a.value)));
		}

		/// <summary>
		/// Each string breaks DN syntax in a different way: no '=', a trailing or doubled
		/// separator, an empty or spaced type, a dangling or non-hex escape, an unescaped quote, an
		/// odd count of hex digits after '#', or a malformed OID.
		/// </summary>
		[Theory]
		[InlineData("cn")]
		[InlineData("cn=a,")]
		[InlineData("=a")]
		[InlineData("c n=a")]
		[InlineData("cn=a,,dc=x")]
		[InlineData(@"cn=a\")]
		[InlineData(@"cn=a\zz")]
		[InlineData("cn=a\"b")]
		[InlineData("cn=#123")]
		[InlineData("1.=x")]
		public void MalformedDnIsInvalidDnSyntax(string dn)
		{
			Assert.Equal(ldapResult.eResType.LDAP_INVALID_DN_SYNTAX, Assert.Throws<LdapException>(() => new ldapDN(dn)).LdapResCode);
		}

		/// <summary>
		/// Renders a parsed filter as compact text so whole trees can be compared; composites
		/// recurse into their subfilters. Equality has no case and falls through to the last
		/// return. An extensible match shows only its attribute and value.
		/// </summary>
		private static string Show(ldapFilter f)
		{
			// A composite filter has no attribute description, so it prints no name.
			string a = f.AttributeDescription == null ? "" : f.AttributeDescription.Name;
			switch (f.Type)
			{
				case ldapFilter.filterType.andFilter: return "&(" + string.Join(",", f.SubFilters.Cast<ldapFilter>().Select(Show)) + ")";
				case ldapFilter.filterType.orFilter: return "|(" + string.Join(",", f.SubFilters.Cast<ldapFilter>().Select(Show)) + ")";
				case ldapFilter.filterType.notFilter: return "!" + Show((ldapFilter)f.SubFilters[0]);
				case ldapFilter.filterType.present: return a + "=*";
				case ldapFilter.filterType.substrings:
					ldapSubstringsAssertion s = f.SubstringsAssertion;
					return a + " initial " + s.Initial + " any " + Text(s.Any) + " final " + s.Final;
				case ldapFilter.filterType.approxMatch: return a + "~=" + f.AttributeAssertion.Value;
				case ldapFilter.filterType.greaterOrEqual: return a + ">=" + f.AttributeAssertion.Value;
				case ldapFilter.filterType.lessOrEqual: return a + "<=" + f.AttributeAssertion.Value;
				case ldapFilter.filterType.extensibleMatch: return a + ":=" + f.AttributeAssertion.Value;
			}
			return a + "=" + f.AttributeAssertion.Value;
		}

		/// <summary>
		/// In "(cn=a*b**\2a*c)" the empty piece between the two asterisks is dropped and \2a stays
		/// a literal '*', so the any list is "b|*". With "*x*" the initial and final parts are
		/// empty.
		/// </summary>
		[Theory]
		[InlineData(@"(cn=a\2ab\28\29\5c)", @"cn=a*b()\")]
		[InlineData(@"(cn=\c4\8c)", "cn=Č")]
		[InlineData(" cn;lang-en~=x ", "cn;lang-en~=x")]
		[InlineData("(2.5.4.3>=x)", "2.5.4.3>=x")]
		[InlineData("(sn<=x)", "sn<=x")]
		[InlineData("(cn=*)", "cn=*")]
		[InlineData(@"(cn=a*b**\2a*c)", "cn initial a any b|* final c")]
		[InlineData("(cn=*x*)", "cn initial  any x final ")]
		[InlineData("(& (a=1) (|(b=2)(!(c=3))))", "&(a=1,|(b=2,!c=3))")]
		[InlineData("(cn:dn:2.5.13.5:=x)", "cn:=x")]
		[InlineData("(:caseExactMatch:=x)", "1.1:=x")]
		public void FilterParsedWithEscapes(string filter, string shown)
		{
			Assert.Equal(shown, Show(new ldapFilter(filter)));
		}

		/// <summary>
		/// Each row is malformed: empty, unbalanced parentheses, a short or non-hex escape, a bare
		/// parenthesis in a value, a missing or spaced attribute, an unknown operator, a not with
		/// two operands, or an extensible match with neither attribute nor rule.
		/// </summary>
		[Theory]
		[InlineData("")]
		[InlineData("(cn=a")]
		[InlineData("(cn=a))")]
		[InlineData(@"(cn=a\4)")]
		[InlineData(@"(cn=a\zz)")]
		[InlineData("(cn=a(b)")]
		[InlineData("(=a)")]
		[InlineData("(c n=a)")]
		[InlineData("(cn~a)")]
		[InlineData("(&(a=1)")]
		[InlineData("(!(a=1)(b=2))")]
		[InlineData("(:=x)")]
		public void MalformedFilterIsProtocolError(string filter)
		{
			Assert.Equal(ldapResult.eResType.LDAP_PROTOCOL_ERROR, Assert.Throws<LdapException>(() => new ldapFilter(filter)).LdapResCode);
		}

		/// <summary>
		/// The entry below has cn, age, a ";binary" userCertificate and two mail values, but no sn.
		/// Names and values match without regard to case. age&gt;=9 holds, so age is compared as a
		/// number, since "45" is below "9" as text. A filter with an option the entry lacks fails,
		/// yet presence of userCertificate finds the ";binary" attribute.
		/// </summary>
		[Theory]
		[InlineData("(CN=jan novak)", true)]
		[InlineData("(cn=novak*)", false)]
		[InlineData("(cn=J*n*N*k)", true)]
		[InlineData("(cn=*an*an*)", false)]
		[InlineData("(age>=9)", true)]
		[InlineData("(age<=100)", true)]
		[InlineData("(cn>=K)", false)]
		[InlineData("(mail=J@Y.ORG)", true)]
		[InlineData("(cn~=NOVAK)", true)]
		[InlineData("(sn=*)", false)]
		[InlineData("(!(sn=x))", true)]
		[InlineData("(&(cn=*)(!(mail=*)))", false)]
		[InlineData("(|(sn=x)(mail=*@y.org))", true)]
		[InlineData("(cn;lang-en=Jan Novak)", false)]
		[InlineData("(userCertificate=*)", true)]
		public void FilterEvaluatedOnTheEntry(string filter, bool res)
		{
			ldapEntry e = new ldapEntry("cn=Jan Novak,dc=x");
			e.Attributes.Add(new ldapAttribute("cn", "Jan Novak"));
			e.Attributes.Add(new ldapAttribute("age", "45"));
			e.Attributes.Add(new ldapAttribute("userCertificate;binary", new byte[] { 1 }));
			ldapAttribute mail = new ldapAttribute("mail", "jan@x.cz");
			mail.Values.Add("j@y.org");
			e.Attributes.Add(mail);
			Assert.Equal(res, new ldapFilter(filter).match(e));
		}

		/// <summary>
		/// The line is split on space and tab outside double quotes, and the quotes themselves are
		/// removed. A quoted part joins the unquoted text next to it, as in "dc=a bx", and a
		/// backslash takes the next character literally. A blank line gives no tokens.
		/// </summary>
		[Theory]
		[InlineData("include\tdemo-schema/core.schema", "include|demo-schema/core.schema")]
		[InlineData("TLSCertificateFile \t\"C:/my certs/a.pem\"", "TLSCertificateFile|C:/my certs/a.pem")]
		[InlineData(@"suffix ""dc=a b""x  y\ z", "suffix|dc=a bx|y z")]
		[InlineData(@"a ""b\""c"" d\\", @"a|b""c|d\")]
		[InlineData("   ", "")]
		public void TokenizerSplitsOnSeparatorsOutsideQuotes(string line, string tokens)
		{
			Assert.Equal(tokens, string.Join("|", new StringTokenizer(" \t").Tokenize(line)));
		}

		/// <summary>
		/// Dots, and underscores too, become hyphens in the LDAP names. The parent drops the last
		/// part, and a one-part name has "top" as parent and no parent view. Views append "View",
		/// and the hierarchy runs from top down to the class itself.
		/// </summary>
		[Theory]
		[InlineData("GW", "GW", "top", "GWView", null, "top,GW")]
		[InlineData("GW.CONTACT", "GW-CONTACT", "GW", "GW-CONTACTView", "GWView", "top,GW,GW-CONTACT")]
		[InlineData("GW.MY_LIST.SUB", "GW-MY-LIST-SUB", "GW-MY-LIST", "GW-MY-LIST-SUBView", "GW-MY-LISTView", "top,GW,GW-MY-LIST,GW-MY-LIST-SUB")]
		public void GwClassNameGivesLdapClassesAndViews(string gw, string cls, string parent, string view, string parentView, string hier)
		{
			gwClassName n = new gwClassName(gw);
			Assert.Equal(new[] { cls, parent, view, parentView, hier },
				new[] { n.LdapClassName, n.LdapParentClassName, n.MappViewName, n.MappParentViewName, string.Join(",", n.LdapClassHier) });
			// Every class must count as derived from its own parent, and the root class from
			// "top".
			Assert.True(n.isDerivedFrom(parent));
		}
	}
}
