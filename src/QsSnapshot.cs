/*
 * Holds a snapshot bookmark's properties, copied by writing the engine properties to JSON and
 * reading them into a new GenericBookmarkProperties. ToProperties returns that stored object as it
 * is.
 */
using Newtonsoft.Json;
using Qlik.Engine;
using QopsModule.Helpers;
using System.IO;
using System.Text;

namespace QopsModule
{
  public class QsSnapshot : ComparableObjectBase, IAppObject
  {
    [JsonIgnore]
    public bool ShouldProcess { get; set; } = true;

    private string _id;

    public string Id
    {
      // An explicit id set through the setter or CreateInstance wins; otherwise the id comes from
      // Properties.Info.
      get { return _id ?? Properties.Info.Id; }
      set { _id = value; }
    }

    public GenericBookmarkProperties Properties { get; set; }

    public string GetObjectPath(string dirPath, string fileExtension)
    {
      // The path uses Properties.Info.Id, not Id, so an id set through CreateInstance does not
      // change the file name.
      return dirPath.Cd(Properties.Info.Id + fileExtension);
    }

    public IAppObject CreateInstance(string id, bool shouldProcess)
    {
      Id = id;
      ShouldProcess = shouldProcess;
      return this;
    }

    public static QsSnapshot Create(Qlik.Engine.GenericBookmark snapshot)
    {
      var snapshotJson = new StringBuilder();

      using (var sw = new StringWriter(snapshotJson))
      using (var writer = new JsonTextWriter(sw) { Formatting = Formatting.Indented })
      {
        snapshot.Properties.WriteJson(writer);
        var snapshotPropertiesJson = snapshotJson.ToString();

        // Reading the JSON into a new object leaves the stored properties separate from the
        // engine's snapshot object.
        var properties = new GenericBookmarkProperties();
        using (var reader = new JsonTextReader(new StringReader(snapshotPropertiesJson)))
        {
          properties.ReadJson(reader);
          return new QsSnapshot { Properties = properties };
        }
      }
    }

    public GenericBookmarkProperties ToProperties()
    {
      return Properties;
    }
  }
}
