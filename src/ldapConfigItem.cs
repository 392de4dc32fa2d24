using System.Xml.Serialization;

namespace Dalvavia.Ldap
{
/// <summary>
/// config file item - settings/values pairs
/// </summary>
public class ldapConfigItem
{
	/// <summary>
	/// These are the keys for getSettings and setSettings. Both fields are XmlIgnore, so
	/// XmlSerializer never reads or writes them.
	/// </summary>
	public enum eSettings
	{
		SqlServer,DbUserName,DbUserPwd,SqlApplication,UserName,UserPwd
	}
	/// <summary>
	/// item name (eSettings)
	/// </summary>
	[XmlIgnore]
	public eSettings name;
	/// <summary>
	/// item value
	/// </summary>
	[XmlIgnore]
	public string value;
	public ldapConfigItem()
	{
	}
	public ldapConfigItem(eSettings name, string value)
	{
		this.name= name;
		this.value= value;
	}
}
}
