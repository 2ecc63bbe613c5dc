using System.Linq;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// The rules the tag, task, custom property, data connection and extension jobs rest on: how
    /// their filters are read and saved, and which server's tags and custom properties belong to
    /// an object.
    /// </summary>
    public class SenseItemRuleTests
    {
        [Fact]
        public void TaskFiltersReadAKeylessPartAsIdAndAnUnknownKeyMatchesNothing()
        {
            var named = QlikSenseReloadTasksFilter.FromString("Name=Sales*,AppId=a1");
            Assert.Equal(("Sales*", "*", "a1"), (named.Name, named.Id, named.AppId));
            Assert.False(named.IsEmpty);

            var keyless = QlikSenseReloadTasksFilter.FromString("1234");
            Assert.Equal(("*", "1234"), (keyless.Name, keyless.Id));

            var unknown = QlikSenseReloadTasksFilter.FromString("Owner=me");
            Assert.Equal(("", "", "*"), (unknown.Name, unknown.Id, unknown.AppId));
            Assert.True(QlikSenseReloadTasksFilter.FromString("*").IsEmpty);
        }

        [Fact]
        public void ListingFiltersReadAKeylessPartAsNameAndSaveAsTheyReadBack()
        {
            var prepare = QlikSensePrepareExtensionFilter.FromString("id=42,Name=Finance");
            Assert.Equal(("Finance", "42"), (prepare.Name, prepare.Id));
            Assert.Equal("Tag*", QlikSensePrepareExtensionFilter.FromString("Tag*").Name);
            Assert.True(QlikSensePrepareExtensionFilter.FromString("*").IsEmpty);

            // The saved text of a listing (what Add* writes) gives the same filter back.
            string saved = string.Join(";", new[] { "Tag*", "Id=42" }.Select(QlikSensePrepareExtensionFilter.FromString));
            Assert.Equal("Name=Tag*,Id=*;Name=*,Id=42", saved);
            Assert.Equal(new[] { ("Tag*", "*"), ("*", "42") },
                QopsCmdlet.SplitBySemicolon(saved).Select(QlikSensePrepareExtensionFilter.FromString).Select(x => (x.Name, x.Id)));
            Assert.Equal("Name=Ext*", ExtensionFilter.FromString(ExtensionFilter.FromString("Ext*").ToString()).ToString());
        }

        [Fact]
        public void RemoveExtensionFiltersNeedANameAndIgnoreOtherKeys()
        {
            Assert.Equal("MyExt", QlikSenseRemoveExtensionFilter.FromString("Id=1,Name=MyExt").Name);
            Assert.True(QlikSenseRemoveExtensionFilter.FromString("Id=1").IsEmpty);
        }

        [Fact]
        public void CustomPropertiesAndTagsAreKeptPerServerAndOnlyThisServersAreSent()
        {
            var task = new Dtos.QlikSense.ReloadTask
            {
                Name = "Nightly",
                Properties = new[]
                {
                    new QlikSenseProperty { server = "prod", customProperties = new[] { new ExtensionCustomProperty { name = "Zone", values = new[] { "Red", "Blue" } } }, tags = new[] { "Core" } },
                    new QlikSenseProperty { server = "test", customProperties = new[] { new ExtensionCustomProperty { name = "Zone", values = new[] { "Green" } } } },
                    new QlikSenseProperty { server = "stage", tags = new[] { "Edge" } }
                }
            }.ToQrsReloadTask();

            Assert.Equal(new[] { ("Zone", "Red", "prod"), ("Zone", "Blue", "prod"), ("Zone", "Green", "test") }, task.customProperties.Select(x => (x.name, x.value, x.server)));
            Assert.Equal(new[] { ("Core", "prod"), ("Edge", "stage") }, task.tags.Select(x => (x.Name, x.server)));

            // Written back, each server keeps its own entry (one with tags alone too), values sorted.
            var properties = QrsExtensionFull.ToProperties(task.tags, task.customProperties, "prod").ToList();
            Assert.Equal(new[] { "prod", "stage", "test" }, properties.Select(x => x.server));
            Assert.Equal(new[] { "Blue", "Red" }, properties[0].customProperties.Single().values);
            Assert.Equal(new[] { "Core" }, properties[0].tags);

            // A custom property of another server is not sent to this one (before any lookup).
            Assert.Null(task.customProperties.Last().ToQrsCustomProperty(null, "prod"));
        }

        [Fact]
        public void ADataConnectionFileWithoutPropertiesHasNoTagsOrCustomProperties()
        {
            // PrepareDataConnections writes no Properties for a connection that has neither.
            var connection = new DataConnection { Name = "Bare" }.ToQrsDataConnection();
            Assert.Empty(connection.Tags.Concat<object>(connection.CustomProperties));
        }
    }
}
