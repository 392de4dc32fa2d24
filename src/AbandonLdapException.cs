namespace Dalvavia.Ldap
{
 
 /**
  * class in casae of LDAP >Abandon 
  * inherited from LdapException;
  */
 public class AbandonLdapException : LdapException
 {

  /** 
   * default conctructor;
   */
  public AbandonLdapException()
   : base(null)
  {}


 }
}
