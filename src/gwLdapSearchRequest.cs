/*
 * Answers an LDAP search against the groupware store. processRequest locks a groupware session,
 * resolves the base DN to a UID, optionally sends a synthetic entry for the suffix itself, and
 * then calls searchEntries, which builds UID or parent filters according to the scope and hands
 * them to searchObjects. searchObjects may presearch to narrow the mapped classes and follow
 * virtual links. It then runs one store query per mapped class and turns each row into LDAP
 * entries through gwObjectToLdapEntries and ldapEntryToLdapEntries; for folder classes it recurses
 * back into searchEntries. The fields entriesToSearch and nEntries are shared across that
 * recursion as the size-limit budget and the count of sent entries. baseDN and baseRDN0 must be
 * set in processRequest before any search runs, because base-scope handling reads them later.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using Dalvavia.Groupware;
using LdapExt = Dalvavia.Groupware.LdapExt;

namespace Dalvavia.Ldap
{
    /// <summary>
    /// Search request for the groupware backend, built from an already parsed generic request and
    /// executed through processRequest.
    /// </summary>
    public class gwLdapSearchRequest : ldapSearchRequest
    {

        /// <summary>
        /// Remaining size-limit budget: set to Slimit+1, or -1 when there is no limit, and
        /// decremented by checkSizeLimit before each entry is sent; it is also the row limit for
        /// the per-class query in searchObjects.
        /// </summary>
        private int entriesToSearch = 0;
        /// <summary>
        /// Number of entries sent so far, reported in the final search result, including after an
        /// abandon.
        /// </summary>
        private int nEntries = 0;
        /// <summary>
        /// Parsed Base; in base scope it supplies the DN of the returned entry.
        /// </summary>
        private ldapDN baseDN;
        /// <summary>
        /// First RDN of the parsed base, used in base scope to build RDN filters and to reorder RDN
        /// attribute values.
        /// </summary>
        private ldapRDN baseRDN0;

        public gwLdapSearchRequest(ldapSearchRequest req)
            : base(req)
        {}

        /// <summary>
        /// Hides the inherited Cfg and casts the backend configuration to gwLdapConfig; the cast
        /// throws InvalidCastException if the backend holds another configuration type.
        /// </summary>
        public new gwLdapConfig Cfg
        {
            get
            {
                return (gwLdapConfig)Backend.Cfg;
            }
        }

        public override int processRequest()
        {
            #region $st_trace
            ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_TRACE, "[$gw_search_request_begin|{0}]",
                Conn.ConnID + "|" + Base + "|" + LdapFilterStr + "|" + Scope + "|" + Tlimit + "|" + Slimit);
            ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_TRACE, "[$gw_search_request_attrs|{0}]",
                AttributeNames == null ? "null" : AttributeNames.ToString());
            #endregion

            gwSession ses = null;
            try
            {
                // Registers the operation as pending with the connection manager; the finally
                // block removes it on every outcome.
                Cfg.ConnMgr.statAddPendingOp(this.Op, this);

                // If acquiring the session throws, ses stays null and the finally block skips
                // Unlock.
                ses = Cfg.ConnMgr.getUnlockedGWSessionAndLockIt(this);
                // An abandon throws AbandonLdapException, which is caught below and answered with
                // a normal final result carrying the count so far.
                checkAbandon();

                // The translator is bound to the underlying session and passed through every
                // search method to convert values between LDAP and groupware form.
                valueTranslator tr = new valueTranslator(ses.GwSession);
                
                baseDN = new ldapDN(Base);
                baseRDN0 = (ldapRDN)baseDN.RDNs[0];
                
                gwMappings mapps = ses.SelectedMappings;

                // Resolves the base DN to the UID of a stored object, relative to the suffix and
                // the session's selected mappings.
                UID baseUid = ses.dn2uid(Base, Backend.Suffix, mapps);
                checkAbandon();
                checkTimeLimit();
                
                // Example: with Slimit 3 the budget starts at 4; the first three sends lower it to
                // 3, 2 and 1 and pass, and the fourth lowers it to 0 and throws
                // LDAP_SIZELIMIT_EXCEEDED.
                entriesToSearch = Slimit + 1; // o jeden vic, aby se poznalo prekroceni limitu
                // Zero means no size limit: -1 is passed as the row limit to Select, and
                // checkSizeLimit never throws while Slimit is 0.
                if (Slimit == 0) entriesToSearch = -1;

                // The suffix is not a stored object, so for base and subtree scope a synthetic
                // entry built from its RDN stands in for it; one-level scope excludes the base
                // itself.
                if (IsRootSearch() && Scope != eScope.LDAP_SCOPE_ONELEVEL)
                {
                    ldapEntry fakeBaseEntry = getBaseFakeEntry(Base);
                    // The synthetic entry is sent only when it matches the client's filter, and it
                    // counts against the size limit like any other entry.
                    if (fakeBaseEntry.testFilter(this))
                    {
                        checkSizeLimit(true);
                        ldapSearchEntryResult existRes = new ldapSearchEntryResult(this, fakeBaseEntry);
                        existRes.sendResult();
                        ++nEntries;
                    }
                }

                // Level 0 marks the top call; recursive calls from folder entries pass level 1.
                searchEntries(ses, baseUid, Base, mapps, 0, tr);
                
                ldapSearchResult sres = new ldapSearchResult(this, nEntries);
                sres.sendResult();
            }
            catch (AbandonLdapException)
            {
                // After an abandon, the entries already sent are reported with a normal search
                // result.
                ldapSearchResult sres = new ldapSearchResult(
                                                            this, nEntries);
                sres.sendResult();
            }
            catch (LdapException e)
            {
                ldapResult res = null;
                // An exception that carries the success code is reported as LDAP_OTHER, so a
                // failed search is never answered with success.
                if (e.LdapResCode == ldapResult.eResType.LDAP_SUCCESS)
                {
                    res = new ldapResult(this,
                                    ldapResult.eResType.LDAP_OTHER,
                                    e.Message);
                }
                else
                {
                    // posilam kod, ktery jsem definoval u vyjimky
                    res = new ldapResult(this, e.LdapResCode, e.Message);
                }
                res.sendResult();
                ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_ERR, e.Message);
            }
            catch (GWException e)
            {
                // Groupware errors go to the client as LDAP_OTHER with the full exception text.
                ldapResult res = new ldapResult(this,
                                            ldapResult.eResType.LDAP_OTHER,
                                            e.ToString());
                res.sendResult();
                ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_ERR, e.Message);
            }
            catch (Exception e)
            {
                // Any other exception is reported as LDAP_OTHER with a prefixed message, and its
                // full text is logged.
                ldapResult res = new ldapResult(this,
                                            ldapResult.eResType.LDAP_OTHER,
                                            "Neosetrena vyjimka: " + e.Message);
                res.sendResult();
                ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_ERR, "[$ex_exception|{0}]", e.ToString());
            }
            finally
            {
                if (ses != null) ses.Unlock();

                Cfg.ConnMgr.statRemPendingOp(this.Op);
            }

            #region $end_trace
            ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_TRACE, "[$gw_search_request_end|{0}]",
                Conn.ConnID + "|" + Base + "|" + LdapFilterStr + "|" + Scope + "|" + Tlimit + "|" + Slimit);
            ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_TRACE, "");
            #endregion

            // Returns 0 on every path that reaches this line; the outcome reaches the client only
            // through the results sent above.
            return 0;
        }

        /// <summary>
        /// Plain string equality, so a base that differs from the suffix only in case or spacing is
        /// not treated as the root.
        /// </summary>
        private bool IsRootSearch()
        {
            return (Base == Backend.Suffix);
        }

        /// <summary>
        /// Builds the synthetic entry from the first RDN: each AVA becomes an attribute, and
        /// objectClass holds top plus one class per recognised attribute name. Example:
        /// "dc=example" gives dc: example and objectClass: top, dcObject. The entry DN is taken
        /// from Base, which is also what processRequest passes as entryDN.
        /// </summary>
        private ldapEntry getBaseFakeEntry(string entryDN)
        {
            /* hledany objekt je zaklad (dc, ou) */
            ldapDN dn = new ldapDN(entryDN);
            ldapRDN rdn = (ldapRDN)dn.RDNs[0];
            ldapEntry entry = new ldapEntry(Base);
            
            ldapAttribute objectClass = new ldapAttribute("objectClass");
            objectClass.Values.Add("top");

            // Unrecognised attribute names are still copied as attributes but add no objectClass
            // value; a multi-valued RDN such as cn=a+uid=b adds both person and uidObject.
            foreach (ldapAVA ava in rdn.AVAs)
            {
                switch (ava.attr)
                {
                    case "dc":   objectClass.Values.Add("dcObject");            break;
                    case "o":    objectClass.Values.Add("organization");        break;
                    case "ou":   objectClass.Values.Add("organizationalUnit");  break;
                    case "c":    objectClass.Values.Add("country");            break;
                    case "cn":   objectClass.Values.Add("person");              break;
                    case "uid":  objectClass.Values.Add("uidObject");           break;
                }
                entry.Attributes.Add(new ldapAttribute(ava.attr, ava.value));
            }

            entry.Attributes.Add(objectClass);

            return entry;
        }

        /// <summary>
        /// True only for the same six attribute names that getBaseFakeEntry maps to object classes;
        /// the comparison is case-sensitive.
        /// </summary>
        public static bool checkFakeBaseEntryAVAAttributeName(string attribute)
        {
            if (attribute == "dc" || attribute == "o" || attribute == "ou" 
                || attribute == "c" || attribute == "cn" ||attribute == "uid")
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns n tab characters, used to indent debug output by recursion level; zero or a
        /// negative n gives an empty string.
        /// </summary>
        public static string genNSpaces(int n)
        {
            string res = "";
            for (int i = 0; i < n; ++i)
            {
            res += "\t";
            }
            return res;
        }

        /// <summary>
        /// Picks two filters: uidsFilter selects the base object itself, and uidsChildrenFilter
        /// selects its children. Each non-null filter becomes one searchObjects call, the base
        /// object first.
        /// </summary>
        private void searchEntries(gwSession ses, UID baseUID, string baseDN, gwMappings pMapps, int nlevel, valueTranslator tr){
            checkAbandon();
            checkTimeLimit();
            ldapDebug.WriteLine(ldapDebugLevel.LDAP_DEBUG_STATS, genNSpaces(nlevel) + "Prohledávám uroveň: " + nlevel);
            
            BooleanExpression uidsFilter = null;
            BooleanExpression uidsChildrenFilter = null;
            bool bFolder = false;

            switch (this.Scope)
            {
                // Base scope selects only the object whose UID is the base UID.
                case eScope.LDAP_SCOPE_BASE:
                    uidsFilter = new Eq(GWObjectDataClass.eProperty.UID, baseUID);
                    break;
                case eScope.LDAP_SCOPE_ONELEVEL:
                    // Flat mappings have no hierarchy: at the root every object except the base
                    // counts as a child, and below the root there are no children.
                    if (pMapps.ReadOnlyFlat)
                    {
                        if (IsRootSearch())
                        {
                            uidsChildrenFilter = new Ne(GWObjectDataClass.eProperty.UID, baseUID);
                        }
                        else
                        {
                            uidsChildrenFilter = null;
                        }
                    }
                    else
                    {
                        // With hierarchical mappings, children are the objects whose PrimeParent
                        // is the base UID.
                        uidsChildrenFilter = new Eq(GWObjectDataClass.eProperty.PrimeParent, baseUID);
                    }
                    break;
                case eScope.LDAP_SCOPE_SUBTREE:
                    if (pMapps.ReadOnlyFlat)
                    {
                        // Flat mappings never nest, so a recursive call coming from a folder entry
                        // stops here.
                        if (nlevel >= 1) return;
                        uidsChildrenFilter = new Ne(GWObjectDataClass.eProperty.UID, baseUID);
                    }
                    else
                    {
                        // bFolder lets searchObjects also run the folder query, whose entries
                        // recurse back here with nlevel 1.
                        bFolder = true;
                        uidsChildrenFilter = new Eq(GWObjectDataClass.eProperty.PrimeParent, baseUID);
                    }

                    // Only the top call searches for the base object; recursive calls search only
                    // for children, because each child was already returned by its parent's
                    // search.
                    if (nlevel == 0 )
                    {
                        uidsFilter = new Eq(GWObjectDataClass.eProperty.UID, baseUID);
                    }

                    break;
            }

             //presearch
            if (uidsFilter != null)
            {
                // The base object keeps baseDN as its own DN, so no RDN is prepended.
                searchObjects(ses, uidsFilter, baseDN, pMapps, false, false, tr);
            }

            if (uidsChildrenFilter != null)
            {
                // Children get their RDN prepended to baseDN, and the folder flag decides whether
                // folder classes are expanded.
                searchObjects(ses, uidsChildrenFilter, baseDN, pMapps, true, bFolder, tr);
            } 
        }

        /// <summary>
        /// Depth of a DN below the suffix, counted in RDNs. Example: suffix dc=x,dc=y has 2 RDNs
        /// and ou=a,dc=x,dc=y has 3, so the result is 1, or 2 when bAddRdnToDn is set, because a
        /// child's DN gets one more RDN.
        /// </summary>
        private int getTreeLevel(string dn, bool bAddRdnToDn)
        {
            ldapDN thisDN = new ldapDN(dn);
            ldapDN cnfBaseDN = new ldapDN(Backend.Suffix);

            int ldapCnfBaseDNLevel = thisDN.RDNs.Count - cnfBaseDN.RDNs.Count;

            if (bAddRdnToDn)
                return ldapCnfBaseDNLevel + 1;
            else
                return ldapCnfBaseDNLevel;
        }

        /// <summary>
        /// Replaces each virtual link whose TranslateLevel equals nLevel with its target object and
        /// adds a UID equality filter for that target. Links at other levels and non-link objects
        /// pass through unchanged. The returned filter is an OR over the No seed and all target
        /// filters.
        /// </summary>
        private void translateActiveLdapLinks(gwSession ses, int nLevel, GWObjectBase[] pObjs,
                                            out BooleanExpression uidFiltersOut,
                                            out GWObjectBase[] pObjsOut)
        {
            ArrayList objArr = new ArrayList(pObjs.Length);
            ArrayList uidFilters = new ArrayList(pObjs.Length);          
            uidFilters.Add(new Dalvavia.Groupware.LdapExt.No());       
            foreach (GWObjectBase pO in pObjs)
            {
                if (pO.GetProperty(GWObjectDataClass.eProperty.DataClass).String == LdapExt.GWLdapVirtualLink.ImplementDataClass)
                {
                    LdapExt.GWLdapVirtualLink pVL = (LdapExt.GWLdapVirtualLink)pO;
                    if (pVL.TranslateLevel == nLevel)
                    {
                        // do seznamu vyhledavam, ktere se meni na uidFilter, proto netreba pridat odkaz jen jeho cil
                        try {
                           // If the target cannot be fetched, the failure is logged and neither
                           // the link nor a target goes into the output.
                           objArr.Add(ses.GwSession.GetObject(pVL.AbsoluteLinkTarget));
                           uidFilters.Add(new Eq(GWObjectDataClass.eProperty.UID, pVL.AbsoluteLinkTarget));
                        }
                        //odkaz nemusi odkazovat na zivy objekt
                        catch (Exception ex)
                        {
                            ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_ERR, "[$ex_cant_open_link|" + pVL.Name + "|" + ex.Message + "]");
                        }
                    }
                    else
                    {
                        objArr.Add(pO);
                    }
                }
                else
                {
                    objArr.Add(pO);
                }
            }

            // The outputs are assigned only after the loop, so a caller may pass the same array
            // variable as input and output, as presearchObjects does.
            pObjsOut = (GWObjectBase[])objArr.ToArray(typeof(GWObjectBase));
            uidFiltersOut = LdapExt.helperClass.sOr(uidFilters);
        }

        /// <summary>
        /// Cheap first pass that fetches only UID and DataClass for the candidates, resolves
        /// virtual links at the depth the results would occupy, and narrows the mapped classes to
        /// the ones the results need. searchObjects then queries only those classes.
        /// </summary>
        private void presearchObjects(gwSession pConn, BooleanExpression uidFilter, string baseDN, gwMappings pMapps, bool bAddRdnToDn, bool bFolder, valueTranslator tr, out gwClassesMapped mappClassesToSearch, out BooleanExpression trLnkUidsFilter)
        {
            ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_pre_search_at_dn|{0}|{1}|{2}]", baseDN, uidFilter.ToString(), bFolder.ToString());
            
            int[] atrs = new int[] { GWObjectDataClass.eProperty.UID, GWObjectDataClass.eProperty.DataClass };

            BooleanExpression searchFilter = null;
            // For flat mappings the UID filter alone is too broad, so the query is restricted to
            // the object classes the mappings know, depending on bFolder.
            if (pMapps.ReadOnlyFlat)
            {
                searchFilter = new And(uidFilter, pMapps.getAllClassesFilter(bFolder));
            }
            else
            {
                searchFilter = uidFilter;
            }

            Row[] rows = pConn.GwSession.Select(atrs, searchFilter, null);
            
            GWObjectBase[] pObjs = pConn.GwSession.RowsToObjects(rows);
            checkAbandon();
            checkTimeLimit();

            translateActiveLdapLinks(pConn, getTreeLevel(baseDN, bAddRdnToDn), pObjs, out trLnkUidsFilter, out pObjs);
            checkAbandon();
            checkTimeLimit();

            ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_pre_search_at_dn_res|{0}]", pObjs.Length);

            // This list replaces the full class list that searchObjects would otherwise query.
            mappClassesToSearch = pMapps.Classes.filterClasses(pObjs);    
        }

        // hleda casti linku a nahrazuje uzivatelske filtry
        private void presearchLinksOnly(gwSession pConn, BooleanExpression uidFilter, string baseDN, gwMappings pMapps, bool bAddRdnToDn, bool bFolder, valueTranslator tr, out BooleanExpression trLnkUidsFilter)
        {
            ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_pre_search_at_dn|{0}|{1}|{2}]", baseDN, uidFilter.ToString(), bFolder.ToString());

            int[] atrs = new int[] { GWObjectDataClass.eProperty.UID, GWObjectDataClass.eProperty.DataClass };
            BooleanExpression searchFilter = null;

            searchFilter = new And(
                                uidFilter, new Eq(GWObjectDataClass.eProperty.DataClass, (AnsiStringType)LdapExt.GWLdapVirtualLink.ImplementDataClass));

            Row[] rows = pConn.GwSession.Select(atrs, searchFilter, null);

            GWObjectBase[] pObjs = pConn.GwSession.RowsToObjects(rows);
            checkAbandon();
            checkTimeLimit();

            translateActiveLdapLinks(pConn, getTreeLevel(baseDN, bAddRdnToDn), pObjs, out trLnkUidsFilter, out pObjs);
            checkAbandon();
            checkTimeLimit();

            ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_pre_search_at_dn_res|{0}]", pObjs.Length);
        }

        //vraci pole andFilteru (uzivatelskych [andObjFilter] a uzivatelskych s orizenim [andObjFilterE])
        private void getClassFilters(gwClassMapped pMC, BooleanExpression trLnkUidsFilter, BooleanExpression uidFilter, bool bFolder, out ArrayList andObjFilter, out ArrayList andObjFilterE, valueTranslator tr)
        {
            andObjFilter = new ArrayList();
            andObjFilterE = new ArrayList();
            ArrayList orObjFilter = new ArrayList();

            // filtry
            orObjFilter.Add(uidFilter);

            // Null when searchObjects skipped the presearch.
            if (trLnkUidsFilter != null)
            {
                orObjFilter.Add(trLnkUidsFilter);
            }
            andObjFilter.Add(LdapExt.helperClass.sOr(orObjFilter));


            andObjFilter.Add(pMC.thisClassFilter);

            BooleanExpression rdnFilters = null;
            if (this.Scope == eScope.LDAP_SCOPE_BASE)
            {
                // In base scope the RDN filter is built from the values in the base's first RDN,
                // so only an object whose RDN matches the requested base is found.
                rdnFilters = pMC.getRdnFilters(baseRDN0, tr);
            }
            else
            {
                rdnFilters = pMC.getRdnFilters();
            }

            andObjFilter.Add(rdnFilters);

            // A shallow copy, so both lists share the same expression objects.
            andObjFilterE = new ArrayList(andObjFilter);
            andObjFilterE.Insert(2, pMC.toExpression(LdapFilter, tr));
        }

        /// <summary>
        /// attrList holds the RDN attributes plus those the client's filter refers to, with
        /// duplicates removed and attributes flagged vaWrite dropped. attrListE adds the attributes
        /// the client asked for. The folder query uses attrList; the normal query uses attrListE.
        /// </summary>
        private void getClassAttributes(gwClassMapped pMC, out AttributeList attrList, out AttributeList attrListE)
        {
            attrList = new AttributeList();
            AttributeList selectedAttribList = pMC.buildAttributeList(AttributeNames);
            //nevybrany zadny atribut ze je to stale ok, bude se taky vratit rdn
            if (selectedAttribList == null)
            {
                selectedAttribList = new AttributeList();
            }
            // bude se overovat na tomtez atributlistu
            foreach (ldapAttributeMapped pAM in pMC.MappedAttributes)
            {
                if (pAM.isRdnPart)
                    attrList.Add(pAM);
            }
            pMC.updateAttributeList(LdapFilter, attrList); // budou to vse atributy, atributy z filteru se pouze orizne vracene
            attrList = gwClassMapped.removeDuplicities(attrList);

            attrList.RemoveSelectedAttrs(ldapAttributeMapped.valAccess.vaWrite); //budou jen atributy z vyberu, zbyle odebrat, licence

            attrListE = new AttributeList(attrList);
            attrListE.AddRange(selectedAttribList);
            attrListE = gwClassMapped.removeDuplicities(attrListE);
        }

        private void searchObjects(gwSession pConn, BooleanExpression uidFilter, string baseDN, gwMappings pMapps, bool bAddRdnToDn, bool bFolder, valueTranslator tr)
        {
            checkAbandon();
            checkTimeLimit();
                 
            ldapDN rdnTmpBaseDN = new ldapDN(Base);
            ldapRDN rdnBase = null;

            gwClassesMapped mappClasses = pMapps.Classes;

            BooleanExpression trLnkUidsFilter = null;
            // Flat mappings with at most five classes skip the presearch; every class is then
            // queried, and no link filter is added.
            if (!pMapps.ReadOnlyFlat || pMapps.Classes.Count > 5)
                presearchObjects(pConn, uidFilter, baseDN, pMapps, bAddRdnToDn, bFolder, tr, out mappClasses, out trLnkUidsFilter);

            int nRowsTotal = 0;
            int nRowsTotalFolder = 0;

            // One query per mapped class, each with its own filter and column list.
            foreach (gwClassMapped pMC in mappClasses)
            {
                //pro kazdy nalezeny obsah, patron
                ArrayList andObjFilter;
                ArrayList andObjFilterE;
                getClassFilters(pMC, trLnkUidsFilter, uidFilter, bFolder, out andObjFilter, out andObjFilterE, tr);

                AttributeList attrList;
                AttributeList attrListE;
                getClassAttributes(pMC, out attrList, out attrListE);

                // uzivatelske filtry
                BooleanExpression andExpr = LdapExt.helperClass.sAnd(andObjFilterE);
                BooleanExpression andExprFolder = LdapExt.helperClass.sAnd(andObjFilter);
                checkAbandon();
                checkTimeLimit();

                // hledani + LDAP filtr
                GWObjectBase[] pObjs = new Dalvavia.Groupware.GWObject[0];

                // With optimisations on, the query is skipped when the combined expression is of
                // type No.
                if (!LdapExt.helperClass.Optimalizations || 
                    (andExpr.GetType() != typeof(Dalvavia.Groupware.LdapExt.No)))
                {
                    ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_search_at_dn|{0}|{1}|{2}]", baseDN, andExpr.ToString(), "FALSE");
                    
                    ArrayList selectableAtributs = attrListE.getSelectablePropertyTags();
                    addClassAndUidToCols(selectableAtributs);

                    int[] atrs = (int[])selectableAtributs.ToArray(typeof(int));
                    // The row limit is the current size budget, or -1 when there is no limit.
                    Row[] rows = pConn.GwSession.Select(atrs, andExpr, null, 0, entriesToSearch, ref nRowsTotal);
                    checkAbandon();
                    checkTimeLimit();

                    pObjs = pConn.GwSession.RowsToObjects(rows);

                    ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_search_at_dn_res|{0}]", pObjs.Length);
                    foreach (Dalvavia.Groupware.GWObjectBase pObjBase in pObjs)
                    {
                        Dalvavia.Groupware.GWObject pObj = (Dalvavia.Groupware.GWObject)pObjBase;
                        checkAbandon();
                        checkTimeLimit();
                        gwObjectToLdapEntries(pConn, pObj, pMapps, baseDN, pMC, false, bAddRdnToDn, rdnBase, attrListE, tr);
                    }
                }

                // Folder classes in hierarchical subtree searches get a second query without the
                // client's filter and without a row limit. Its objects are expanded with bFolder
                // set, so they recurse instead of being sent.
                if (bFolder && pMC.IsFolder)
                {
                    // hledani + filtr z adresare
                    if (!LdapExt.helperClass.Optimalizations ||
                        (andExprFolder.GetType() != typeof(Dalvavia.Groupware.LdapExt.No)))
                    {
                        ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_search_at_dn|{0}|{1}|{2}]", baseDN, andExprFolder.ToString(), "TRUE");
                        ArrayList selectableAtributsFolder = attrList.getSelectablePropertyTags();
                        addClassAndUidToCols(selectableAtributsFolder);

                        int[] atrsFolder = (int[])selectableAtributsFolder.ToArray(typeof(int));
                        Row[] rowsFolder = pConn.GwSession.Select(atrsFolder, andExprFolder, null, 0, -1, ref nRowsTotalFolder);
                        checkAbandon();
                        checkTimeLimit();

                        pObjs = pConn.GwSession.RowsToObjects(rowsFolder);
                        ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_search_at_dn_res|{0}]", pObjs.Length);

                        foreach (Dalvavia.Groupware.GWObjectBase pObjBase in pObjs)
                        {
                            Dalvavia.Groupware.GWObject pObj = (Dalvavia.Groupware.GWObject)pObjBase;
                            checkAbandon();
                            checkTimeLimit();
                            gwObjectToLdapEntries(pConn, pObj, pMapps, baseDN, pMC, true, bAddRdnToDn, rdnBase, attrList, tr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes every query select UID at index 0 and DataClass at index 1 when either is missing;
        /// columns already present are not moved. Example: [7] becomes [UID, DataClass, 7].
        /// </summary>
        private void addClassAndUidToCols(ArrayList aCols)
        {
            bool bUidT = false;
            bool bClassT = false;

            foreach (int a in aCols)
            {
                if (a == Dalvavia.Groupware.GWObjectDataClass.eProperty.UID)
                    bUidT = true;
                if (a == Dalvavia.Groupware.GWObjectDataClass.eProperty.DataClass)
                    bClassT = true;
            }

            if (!bUidT)
                aCols.Insert(0, Dalvavia.Groupware.GWObjectDataClass.eProperty.UID);
            if (!bClassT)
                aCols.Insert(1, Dalvavia.Groupware.GWObjectDataClass.eProperty.DataClass);
        }

        // Odpovidaji na search request pres LIBNET(libDap) - spatnie navrzene
        private void gwObjectToLdapEntries(gwSession pConn, GWObjectBase pObj, gwMappings pMapps, string baseDN, gwClassMapped pMClass, bool bFolder, bool bAddRdnToDn, ldapRDN rdn, AttributeList attribList, valueTranslator tr)
        {
            //atributy prevedene na LDAP
            ldapEntry entry = new ldapEntry(baseDN);

            // When the requested attribute list is flagged IsOid11, only the RDN attributes of
            // children are kept, because they are needed to build the DN, and the filter test is
            // bypassed.
            bool isOidSearch = false;
            // atributy prvku
            if (AttributeNames != null && AttributeNames.IsOid11) isOidSearch = true;

            foreach (ldapAttributeMapped pMatr in attribList)
            {
                if (isOidSearch && !(pMatr.isRdnPart && bAddRdnToDn)) continue;

                ldapAttribute attr = pMatr.Clone(); //ldapAttribute zadny reseni pro nastaveni nazvu, takze jen jeden
                // Values are composed when values are wanted or when the attribute is needed for
                // the DN; null values and empty strings are dropped.
                if (!AttrsOnly || bAddRdnToDn)
                {
                    object[] objAtrValues = pMatr.composeLdapValues(pObj, tr, null);
                    foreach (object objAtrValue in objAtrValues)
                    {
                        if (objAtrValue != null && !isEmtryObjString(objAtrValue))
                        {
                            attr.Values.Add(objAtrValue);
                        }
                    }
                }

                // Attributes without values are dropped unless the client asked for attribute
                // types only.
                if ((attr.Values.Count > 0 && !AttrsOnly) || AttrsOnly)
                {
                    entry.Attributes.Add(attr);
                }
            }

            // Equivalent to testFilter || isOidSearch || bFolder || AttrsOnly: folder entries are
            // expanded even when they do not match, since their children may.
            if ((entry.testFilter(this) && !isOidSearch) || (isOidSearch || bFolder || AttrsOnly))
            {
                try
                {
                    // The schema check runs only for entries with structuralObjectClass; a failure
                    // is only logged, and the entry is still expanded.
                    if (!isOidSearch && !AttrsOnly && entry.Attributes.findAttribute("structuralObjectClass") != null)
                    {
                        entry.Dn = baseDN;
                        entry.schemaCheck(Backend);
                    }
                }
                catch (Exception)
                {
                    ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_schema_check_fail|{0}]", entry.Dn);
                }
                ldapEntryToLdapEntries(pConn, pObj, pMapps, entry, baseDN, pMClass, bFolder, bAddRdnToDn, rdn, attribList, tr);
            }
            else
            {
                ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_search_entry_ldap_filtered|{0}]", pObj.UID);
            }
        }

        /// <summary>
        /// True only for an empty string; a null argument would throw on GetType, so the caller
        /// checks for null first.
        /// </summary>
        public static bool isEmtryObjString(/* returned from gw properties*/ object mayBeString)
        {
            return (mayBeString.GetType().Equals(typeof(string)) && (string)mayBeString == "");
        }
        
        /// <summary>
        /// Base scope sends exactly one entry, whose DN is the client's base. Other scopes build
        /// one DN per combination of RDN attribute values and either send each entry or, for
        /// folders, search beneath it.
        /// </summary>
        private void ldapEntryToLdapEntries(gwSession pConn, GWObjectBase pObj, gwMappings pMapps, ldapEntry entry, string baseDN, gwClassMapped pMClass, bool bFolder, bool bAddRdnToDn, ldapRDN rdn, ArrayList attribList, valueTranslator tr)
        {
            // base scope mayby fetch by link (2 components in rdn), cant change values multiple times, only first
            if (Scope == eScope.LDAP_SCOPE_BASE)
            {
                rdn = baseRDN0; 
                // zpusob jak zamenit atributy ve spravnem poradi v ldapEntry (firstname/lastname/surname na spravne misto)
                foreach (ldapAVA p in rdn.AVAs) 
                {
                    ldapAttribute attribRdn = entry.Attributes.findAttribute(p.attr);
                    if (attribRdn != null && attribRdn.Values.Count > 0)
                    {
                        attribRdn.Values.SwapValues(p.value);
                    }
                }
                // The entry keeps the client's base DN rather than a DN rebuilt from its attribute
                // values.
                entry.Dn = this.baseDN.ToString2();
                
                ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_search_return_entry|{0}]", entry.Dn);
            
                // The size budget is checked before sending, so an entry over the limit is never
                // sent.
                checkSizeLimit(true);
                ldapSearchEntryResult res = new ldapSearchEntryResult(this, entry);
                res.sendResult();

                ++nEntries;
                checkTimeLimit();
            }
            else
            {           
                // pocet moznich kombinaci pro rdn
                int ncb = pMClass.RDNs.Count;
                int[] nSizes = new int[ncb];
                int[] nIndex = new int[ncb];
                int j = 0;
                foreach (string rdnAttr in pMClass.RDNs)
                {
                    ldapAttribute attr = entry.Attributes.findAttribute(rdnAttr);
                    if (attr != null)
                    {
                        nSizes[j] = attr.Values.Count;
                    }
                    else
                    {
                        nSizes[j] = 0;
                    }
                    nIndex[j] = 0;
                    ++j;
                }

                // If any RDN attribute is missing or empty, the product is 0, and no entry is
                // produced for this object.
                int cb = 1; for (int i = 0; i < ncb; ++i) cb *= nSizes[i];
                for (int i = 0; i < cb; ++i)
                {
                    ldapEntry newEntry = cloneEntryAndSetRdn(entry, pMClass, baseDN, nIndex, bAddRdnToDn, bFolder);

                    if (!bFolder)
                    {
                        ldapDebug.Write(ldapDebugLevel.LDAP_DEBUG_STATS, "[$gw_search_return_entry|{0}]", newEntry.Dn);
                        checkSizeLimit(true);
                        ldapSearchEntryResult res = new ldapSearchEntryResult(this, newEntry);
                        res.sendResult();

                        ++nEntries;
                        checkTimeLimit();
                    }
                    else
                    {
                        // A folder is searched again one level down, with its own UID and the
                        // generated DN as the new base.
                        searchEntries(pConn, pObj.UID, newEntry.Dn, pMapps, 1, tr);
                    }

                    // Odometer step where the first index changes fastest; for sizes [2,3] the
                    // order is [0,0],[1,0],[0,1],[1,1],[0,2],[1,2].
                    for (int k = 0; k < ncb; ++k)
                    {
                        ++nIndex[k];
                        if (nIndex[k] < nSizes[k])
                        {
                            break;
                        }
                        else
                        {
                            nIndex[k] = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called with true before each send. It throws LDAP_SIZELIMIT_EXCEEDED once the budget
        /// reaches 0; processRequest reports that code to the client.
        /// </summary>
        private void checkSizeLimit(bool bDescOne)
        {
            if (bDescOne)
                entriesToSearch--;
            
            if (Slimit != 0 && entriesToSearch <= 0)
            {
                throw new LdapException("Size limit exceeded", ldapResult.eResType.LDAP_SIZELIMIT_EXCEEDED);
            }
        }

        private void checkTimeLimit()
        {
        }

        /// <summary>
        /// Polls the abandon flag of the operation; the thrown exception unwinds the whole
        /// recursion up to processRequest.
        /// </summary>
        private void checkAbandon()
        {
            if (Op.Abandon)
            {
                throw new AbandonLdapException();
            }
        }

        private string LoadTestCert()
        {
            string path = "servercrt.pem.der";
            FileStream infile = new FileStream(path, FileMode.Open);
            Byte[] data = new Byte[infile.Length];
            infile.Read(data, 0, (int)(infile.Length));
            string utf16 = System.Text.Encoding.Unicode.GetString(data, 0, (int)infile.Length);
            infile.Close();
            return utf16;
        }

        /// <summary>
        /// The new DN is the RDN built from the chosen value of each RDN attribute, then a comma
        /// and baseDN, normalised by parsing it and formatting it again. With bOnlyRdn only the DN
        /// is set, which is all the folder recursion needs. Otherwise the attributes are
        /// deep-cloned and each chosen RDN value is moved to index 0.
        /// </summary>
        private ldapEntry cloneEntryAndSetRdn(ldapEntry entry, gwClassMapped pMClass, string baseDN, int[] iRDNValuesIndex, bool bAddRdnToDn, bool bOnlyRdn)
        {
            string newDN = "";
            //rdn'ka
            ArrayList avavalues = new ArrayList(pMClass.RDNs.Count);
    
            if (bAddRdnToDn)
            {
                for (int i = 0; i < pMClass.RDNs.Count; ++i)
                {
                    // mela by se overit, jestli atribut ma za bazi prave jednu hodnotu (zda muze byt v rdn)
                    ldapAVA ava = new ldapAVA(pMClass.RDNs[i].ToString(), entry.Attributes.findAttribute((string)pMClass.RDNs[i]).Values[iRDNValuesIndex[i]].ToString(), (uint)ldapRDN.dnFormat.LDAP_DN_FORMAT_LDAPV3);
                    avavalues.Add(ava);
                }

                ldapRDN rdnew = new ldapRDN(avavalues, ldapRDN.dnFormat.LDAP_DN_FORMAT_LDAPV3);
                newDN = rdnew.ToString2();
                newDN += ",";   
            }

            newDN += baseDN;

            ldapDN dn = new ldapDN(newDN);

            newDN = dn.ToString2();
            ldapEntry newEntry = new ldapEntry(newDN);
            if (bOnlyRdn)
            {
                return newEntry;
            }

            foreach (ldapAttribute a in entry.Attributes)
            {
                newEntry.Attributes.Add(a.Clone(true));
            }

            //Nutne aby rdn byl na prvni pozici - problem uniqueness rule pri generic insertu
            ldapAttributes rdnattribs = new ldapAttributes(entry.Attributes);

            {
                int i = 0;
                foreach (string s in pMClass.RDNs)
                {
                    // Swaps the chosen value into index 0. Example: values [a,b,c] with index 2
                    // become [c,b,a].
                    ldapAttribute attr = newEntry.Attributes.findAttribute(s);
                    object tmpval = attr.Values[iRDNValuesIndex[i]];
                    attr.Values[iRDNValuesIndex[i]] = attr.Values[0];
                    attr.Values[0] = tmpval;
                    ++i;
                }

                return newEntry;
            }
           
        }
    }
}
