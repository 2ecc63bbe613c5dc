/*
 * Plain data holders for an app record. AppInfo nests an Owner and a QmsStream, and Owner extends
 * QopsModule.QopsOwner with its own id, user and privilege fields.
 */
using System;

public class AppInfo
{
    public string appId { get; set; }
    public string description { get; set; }
    public string id { get; set; }
    public string modifiedByUserName { get; set; }
    public string name { get; set; }
    public Owner owner { get; set; }
    public bool published { get; set; }
    /// <summary>
    /// DateTime is a value type, so an unset publish time reads as DateTime.MinValue, not null.
    /// </summary>
    public DateTime publishTime { get; set; }
    public string savedInProductVersion { get; set; }
    public string sourceAppId { get; set; }
    public QmsStream stream { get; set; }
}

public class Owner : QopsModule.QopsOwner
{
    public string id { get; set; }
    /// <summary>
    /// Privilege entries are untyped objects, so callers must cast or inspect each one.
    /// </summary>
    public object[] privileges { get; set; }
    public string userDirectoryConnectorName { get; set; }
    public string userId { get; set; }
}

public class QmsStream
{
    public string id { get; set; }
    public string name { get; set; }
    public object[] privileges { get; set; }
}
