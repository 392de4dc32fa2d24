/*
 * Handles an LDAP modify request against the groupware store. It locks a groupware session and
 * resolves the request DN to an object UID through the selected mappings. It then opens that
 * object for writing, turns each mapped, writable modification into groupware properties, and
 * commits. Exceptions thrown while processing are sent to the client as an LDAP_OTHER result
 * rather than propagated, and the session is unlocked in the finally block.
 */
using System;
using Dalvavia.Groupware;
using Dalvavia.Groupware.LdapExt;

namespace Dalvavia.Ldap
{
	public class gwLdapModifyRequest : ldapModifyRequest
	{
		public gwLdapModifyRequest( ldapModifyRequest pModReq):
			base(pModReq)
		{
		}

		public gwLdapConfig
			Cfg
		{
			get
			{
				return (gwLdapConfig) Backend.Cfg;
			}
		}	
		public override int processRequest()
		{
			ldapDebug.Write( ldapDebugLevel.LDAP_DEBUG_BER, "[$gw_mod_request_begin|{0}|{1}]", Dn, Conn.ConnID);

			// Declared outside both try blocks so the finally clause can reach it; if acquiring
			// the session throws, it stays null and nothing is unlocked.
			gwSession ses = null;

			try
			{

			// The inner try turns exceptions into an LDAP result, while the outer try/finally
			// still unlocks the session if sending that result throws.
			try
			{
				// Testuje, zda existuje spojeni do Groupware, pokud ne, vytvori ho
				ses = Cfg.ConnMgr.getUnlockedGWSessionAndLockIt(this);

				// Pripravi si translator pro prevod hodnot
				valueTranslator tr = new valueTranslator( ses.GwSession);

				// Mapovani
				gwMappings map = ses.SelectedMappings;

				// Prevede nazev objektu na uid

				UID uidObj = ses.dn2uid( Dn, Backend.Suffix, map);

				GWObject obj = new GWObject( ses.GwSession, uidObj);
				if( obj == null)
					throw new LdapException("[$ex_object_uid_not_found|" + uidObj + "]");

				// Only existing objects can be modified; an object reporting IsNewObject is
				// refused before BeginWrite.
				if( obj.IsNewObject)
					throw new LdapException("[$ex_new_object_cant_be_modified|" + uidObj + "]");

				// Nahraje data
				obj.BeginWrite();

				// Najdu mapovani tridy
				gwClassMapped clsMap = map.Classes.findClassByName( obj.ClassName);
				// Attribute mappings are looked up per class, so an object whose class has no
				// mapping takes no modification at all.
				if( clsMap == null)
					throw new LdapException("[$ex_class_not_mapped|" + obj.ClassName + "]");

				// Dle jednotlivych modifikaci zaznamenam do Groupware
				foreach( ldapModification mod in ModList.Mods)
				{
					// Modifications with a null Type are skipped without any log entry.
					if( mod.Type != null)
					{
						// Najit mapovani pro atribut
						ldapAttributeMapped attrMap = clsMap.getMappedAttribute( mod.AttributeDescription.Name);
						// Unmapped and read-only attributes are logged and skipped instead of
						// failing the request, so the remaining modifications still apply.
						if( attrMap == null)
						{
							ldapDebug.Write( ldapDebugLevel.LDAP_DEBUG_PARSE, "[$gw_add_mod_request_attr_skip_not_mapped|{0}|{1}]", mod.AttributeDescription.Name, clsMap.ViewName);
							continue;
						}
						else if( (attrMap.ValAccess & ldapAttributeMapped.valAccess.vaWrite) != ldapAttributeMapped.valAccess.vaWrite)
						{
							ldapDebug.Write( ldapDebugLevel.LDAP_DEBUG_PARSE, "[$gw_add_mod_request_attr_skip_read_only|{0}|{1}]", mod.AttributeDescription.Name, clsMap.ViewName);
							continue;
						}

						// Update attributu
						else if( mod.OpType == ldapModification.eOpType.Replace)
						{
							// Replace vrati ty atributy, ktere jiz byly nastaveny, nastavi nove a vrati ty, ktere
							// nastaveny byly - ty ja poznam pres GUID 

							Property[] props =
								attrMap.decomposeLdapValues( (string[]) mod.Values.ToArray( typeof( System.String)), tr);

							// Replace decomposes all supplied values in one call, e.g. two values
							// give a two-element array, and writes the resulting properties.
							obj.SetProperties( props);
						}
						else if( mod.OpType == ldapModification.eOpType.Delete)
						{
							// Delete and Add require exactly one value definition on the
							// attribute, and refuse static ones.
							if( attrMap.AttributeVals.Count != 1)
								throw new LdapException("[$ex_cant_del_multu_attr_val|" + attrMap.Name + "]");
							ldapAttributeValue attrVal = (ldapAttributeValue)attrMap.AttributeVals[0];

							if( attrVal.ValType == ldapAttributeValue.valType.vtStatic)
								throw new LdapException("[$ex_cant_modify_stat_attr|" + attrMap.Name + "]");

							// Rozlozi hodnoty nastavenych atributu
							string[] delVals = { "" };

							// Deletion decomposes a single empty string and writes the result; the
							// values named in the delete request are not used.
							Property[] props =
								attrMap.decomposeLdapValues( delVals, tr);

							// Smazu hodnoty
							obj.SetProperties( props);

						}
						else if( mod.OpType == ldapModification.eOpType.Add)
						{
							if( attrMap.AttributeVals.Count != 1)
								throw new LdapException("[$ex_cant_add_multu_attr_val|" + attrMap.Name + "]");
							ldapAttributeValue attrVal = (ldapAttributeValue)attrMap.AttributeVals[0];

							if( attrVal.ValType == ldapAttributeValue.valType.vtStatic)
								throw new LdapException("[$ex_cant_modify_stat_attr|" + attrMap.Name + "]");

							string[] val = (string[]) mod.Values.ToArray( typeof( System.String));

							Property[] props =
								attrMap.decomposeLdapValues( val, tr);
							
							// Add v multivalue vrati ty atributy, ktere jiz v objektu byly vcetne atributu pridaného
							obj.SetProperties( props);
						}
					}
				}

				// Commit runs only after every modification was applied; an exception in the loop
				// skips it and goes to the error result.
				obj.CommitWrite();

				// Odesle vysledek
				ldapResult res = new ldapResult( this);
				res.sendResult();
			}
			catch( LdapException ex)
			{
				// LdapException and GWException messages reach the client unchanged; other
				// exceptions get a prefix, and their full text is logged.
				ldapResult res = new ldapResult( this, ldapResult.eResType.LDAP_OTHER, ex.Message);
				res.sendResult();
				ldapDebug.Write( ldapDebugLevel.LDAP_DEBUG_ANY, ex.Message);
			}
			catch( GWException ex)
			{
				ldapResult res = new ldapResult( this, ldapResult.eResType.LDAP_OTHER, ex.Message);
				res.sendResult();
				ldapDebug.Write( ldapDebugLevel.LDAP_DEBUG_ANY, ex.Message);
			}
			catch( Exception ex)
			{
				ldapResult res = new ldapResult( this, ldapResult.eResType.LDAP_OTHER, "Neosetrena vyjimka: " + ex.Message);
				res.sendResult();
				ldapDebug.Write( ldapDebugLevel.LDAP_DEBUG_ANY, "[$ex_exception|{0}]", ex.ToString() );
			}

			}
			finally {
				// Runs after the result was sent, so the session stays locked until the reply is
				// out.
				if( ses != null)
					ses.Unlock();
			}
			ldapDebug.Write( ldapDebugLevel.LDAP_DEBUG_BER, "[$gw_mod_request_end|{0}|{1}]", Dn, Conn.ConnID);
			// Always 0; the outcome travels in the LDAP result sent above.
			return 0;
		}
	}
}
