namespace QopsModule {
    /// <summary>
    /// Interface to determine whether an app object can be compared with this type
    /// </summary>
    public interface IAppObject {
        
        /// <summary>
        /// Create an instance of an app object
        /// </summary>
        /// <param name="id">The id of the app object</param>
        /// <param name="shouldProcess">Indicates whether such an app object should be processed further</param>
        /// <returns></returns>
        IAppObject CreateInstance(string id, bool shouldProcess);
        
        /// <summary>
        /// Method to get the path of an app object resides having an associated representational file
        /// </summary>
        /// <param name="objDir">The folder where such an object lives. This is path where all other app objects of this type lie too</param>
        /// <param name="fileExtension">The file extension, determined by the serialization type</param>
        /// <returns>The full path of the app object</returns>
        string GetObjectPath(string objDir, string fileExtension);
        
        string QOpsVersion { get; set; }

        /// <summary>
        /// Compares the given comparable object with such an app object
        /// </summary>
        /// <param name="appObject">The object to compare with</param>
        /// <returns>Whether the given object is equal to the app object</returns>
        bool Compare(IComparableObject appObject);
    }

    /// <summary>
    /// An app object which can check whether a local text, presumably from a file, equals (a part of) the app object
    /// </summary>
    public interface IComparableObject {
        string QOpsVersion { get; set; }

        /// <summary>
        /// Compares the local text with such object
        /// </summary>
        /// <param name="localText">The local text, that should be an object of the corresponding type in serialized form</param>
        /// <returns>Whether the local text is equal to the app object</returns>
        bool Compare(string localText, QopsModule.Helpers.Serialization.ISerializationService serializationService);
    }

    internal interface IDataConnection {
        [Newtonsoft.Json.JsonIgnore]
        string Name { get; set; }

        System.Collections.Generic.Dictionary<string, object> GetDictionary(string directory = null, string status = null);

        ExtensionResult GetActionResult(string status);
    }

    /// <summary>
    /// Provides access to data from the local development folder
    /// </summary>
    public interface IFileAdapter {
        
        /// <summary>
        /// Loads the qlik sense app
        /// </summary>
        /// <param name="server">The server of the given app. Must be set to resolve qvf file url.</param>
        /// <param name="includeBookmarks"> Include bookmarks?</param>
        /// <param name="allBookmarks"> All bookmarks?</param>
        /// <param name="skipCustomProperties">Skip customproperties?</param>
        /// <param name="placeholders">Placeholders that should be resolved for the object</param>
        /// <returns>A full local app dto</returns>
        QSApp Load(bool skipCustomProperties, System.Collections.Generic.Dictionary<string, string> placeholders, bool includeBookmarks, bool allBookmarks, string server, bool loadExtensions = true, bool verbose = true);
        
        /// <summary>
        /// Loads all dimensions
        /// </summary>
        /// <returns>The local dimensions</returns>
        System.Collections.Generic.IEnumerable<QsDimension> LoadDimensions();

        /// <summary>
        /// Loads the library content
        /// </summary>
        /// <returns></returns>
        QopsModule.Helpers.IQsLibraryContentHelper LoadLibraryContents();

        /// <summary>
        /// Loads application properties from the file
        /// </summary>
        /// <param name="prjPath"></param>
        /// <returns></returns>
        QSAppProperties LoadLocalProperties(string prjPath, bool verbose = true);

        /// <summary>
        /// Loads the master obejcts
        /// </summary>
        /// <returns>Local master objects</returns>
        System.Collections.Generic.IEnumerable<QsMasterObject> LoadMasterObjects();

        /// <summary>
        /// Loads all local measures
        /// </summary>
        /// <returns>the local measures</returns>
        System.Collections.Generic.IEnumerable<QsMeasure> LoadMeasures();

        /// <summary>
        /// Loads application properties from the file
        /// </summary>
        /// <param name="prjPath"></param>
        /// <returns></returns>
        QSAppProperties LoadProperties(string prjPath);
        System.IO.Stream LoadQlikSenseLibraryContent(string name, string location);
        
        /// <summary>
        /// Loads all local Qlik Sense selections
        /// </summary>
        /// <returns>The local Qlik Sense selections</returns>
        System.Collections.Generic.IEnumerable<QopsModule.OneAndOnlyOneSelections> LoadSelections();

        /// <summary>
        /// Loads all local sheets
        /// </summary>
        /// <returns>The local sheets</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QSSheetAndWidgets> LoadSheets();

        /// <summary>
        /// Loads all local Qlik Sense snapshots.
        /// </summary>
        /// <returns>The local snapshots</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QsSnapshot> LoadSnapshots();

        /// <summary>
        /// Loads all local stories
        /// </summary>
        /// <returns>The local stories</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QsStory> LoadStories();

        /// <summary>
        /// Loads all local Qlik Sense variables
        /// </summary>
        /// <returns>The local Qlik Sense variables</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QSVariable> LoadVariables();
        
        /// <summary>
        /// Saves the qlik sense app
        /// </summary>
        /// <param name="app">The app object</param>
        /// <param name="isAppFromWork">Indicates whether the object resides in the work folder</param>
        /// <param name="server">The server of the given app. Must be set to resolve qvf file url.</param>
        /// <param name="includeBookmarks">Include bookmarks?</param>
        /// <param name="allBookmarks">All bookmarks?</param>
        /// <param name="skipExtensions">Indicates whether the extensions should be skipped</param>
        void Save(QSApp app, bool isAppFromWork, string server, bool includeBookmarks, bool allBookmarks, bool skipExtensions = false);

        /// <summary>
        /// Saves local dimensions from the set of defintions
        /// </summary>
        /// <param name="dimensions">The dimensions from the Qlik Sense Engine API</param>
        void SaveDimensions(System.Collections.Generic.IEnumerable<QopsModule.QsDimension> dimensions);

        /// <summary>
        /// Saved the given extensions to the local development folder
        /// </summary>
        /// <param name="extensions">Set of extensions to save</param>
        /// <param name="workWithApp">Save into the work folder to allow to work with extensions within work</param>
        /// <param name="server">The server of given extensions. Must be set to resolve qext file url.</param>
        /// <param name="hookHelper">Used in native import to override existing extensions imported via Qlik Sense</param>
        /// <returns></returns>
        System.Collections.Generic.List<QopsModule.ExtensionResult> SaveExtensions(System.Collections.Generic.IEnumerable<QopsModule.QopsExtension> extensions, bool workWithApp, string server, QopsModule.Helpers.HookHelper hookHelper = null);


        void SaveLibraryContent(QopsModule.Helpers.IQsLibraryContentHelper libraryContent);

        /// <summary>
        /// Saves application properties in the folder
        /// </summary>
        /// <param name="appProperties"></param>
        void SaveLocalProperties(QSAppProperties appProperties);

        /// <summary>
        /// Saves local master objects from the set of dimensions definitions
        /// </summary>
        /// <param name="qsMasterObjects">The master objects from the Qlik Sense Engine API</param>
        void SaveMasterObjects(System.Collections.Generic.IEnumerable<QopsModule.QsMasterObject> qsMasterObjects);

        /// <summary>
        /// Saves local measures from the set of measure definitions
        /// </summary>
        /// <param name="measures">The measure from the Qlik Sense engine API</param>
        void SaveMeasures(System.Collections.Generic.IEnumerable<QopsModule.QsMeasure> measures);

        /// <summary>
        /// Saves application properties in the folder
        /// </summary>
        /// <param name="appProperties"></param>
        void SaveProperties(QSAppProperties appProperties);
        
        /// <summary>
        /// Saves local selections from the set of selection definitions
        /// </summary>
        /// <param name="selections">The selections from the Qlik Sense engine API</param>
        void SaveSelections(System.Collections.Generic.IEnumerable<QopsModule.BaseSelection> selections);

        /// <summary>
        /// Saves local sheets from the set of sheet definitions
        /// </summary>
        /// <param name="sheets">The sheets from the Qlik Sense Engine API</param>
        /// <param name="isAppFromWork">Indicates whether the object resides in the work folder</param>
        void SaveSheets(System.Collections.Generic.IEnumerable<QopsModule.QSSheetAndWidgets> sheets, bool isAppFromWork);

        /// <summary>
        /// Saved the given snapshots to the local development folder
        /// </summary>
        /// <param name="snapshots"></param>
        void SaveSnapshots(System.Collections.Generic.IEnumerable<QopsModule.QsSnapshot> snapshots);

        /// <summary>
        /// Saves local sotries from the set of story definitions
        /// </summary>
        /// <param name="stories">The stories from the Qlik Sense Engine API</param>
        void SaveStories(System.Collections.Generic.IEnumerable<QopsModule.QsStory> stories);

        /// <summary>
        /// Saves local variables from the set of variable definitions
        /// </summary>
        /// <param name="variables">The variables from the Qlik Sense Engine API</param>
        void SaveVariables(System.Collections.Generic.IEnumerable<QopsModule.QSVariable> variables);
    }

    /// <summary>
    /// Interface to determine whether an app object can be compared with this type
    /// </summary>
    public interface IHierarchyAppObject {
        global::System.Collections.Generic.IEnumerable<string> Children { get; set; }
        string Id { get; set; }

        /// <summary>
        /// Method to get the path of an app object lies. This is an object where the App it's representional file lies
        /// </summary>
        /// <param name="objDir">The folder where such an object (this object) lives and where all other app objects of this type lie too</param>
        /// <param name="fileExtension">The file extension, determined by the serialization type</param>
        /// <returns>The full path of the app object</returns>
        string GetObjectPath(string objDir, string fileExtension, string parentFilePath = null);
        string QOpsVersion { get; set; }
        System.Collections.Generic.IEnumerable<QopsModule.IHierarchyAppObject> ChildrenFull { get; set; }

        /// <summary>
        /// Create an instance of an app object
        /// </summary>
        /// <param name="id">The id</param>
        /// <param name="shouldProcess">Whether further processing is needed</param>
        /// <returns></returns>
        QopsModule.IHierarchyAppObject CreateInstance(string id, bool shouldProcess);

        /// <summary>
        /// Compares the given comparable object with such object
        /// </summary>
        /// <param name="appObject">The object to compare with</param>
        /// <returns>Whether the given object is equal to the app object</returns>
        bool Compare(QopsModule.IComparableObject appObject);
    }

    public interface IQlikSenseBaseOutput {
        [Newtonsoft.Json.JsonProperty(PropertyName = "id")]
        [YamlDotNet.Serialization.YamlMember(Alias = "id")]
        string Id { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "name")]
        [YamlDotNet.Serialization.YamlMember(Alias = "name")]
        string Name { get; set; }
    }

    public interface IQlikSenseBaseOutputNoId {
        [Newtonsoft.Json.JsonProperty(PropertyName = "name")]
        [YamlDotNet.Serialization.YamlMember(Alias = "name")]
        string Name { get; set; }
    }

    public interface IQopsActions {
        QopsModule.QopsCmdlet Cmdlet { get; set; }
        QopsModule.QopsConfig Config { get; set; }

        /// <summary>
        /// Builds data connections without deployment
        /// </summary>
        /// <param name="filters">The advanced filter information</param>
        /// <param name="sortFilter">The simple filter information</param>
        /// <param name="rootDir">The root directory</param>
        /// <returns>QOpsActionResults</returns>
        System.Collections.Generic.IEnumerable<QopsModule.ExtensionResult> BuildDataConnections(System.Collections.Generic.IEnumerable<QopsModule.ExtensionFilter> filters, string sortFilter, string rootDir);

        /// <summary>
        /// Changes the serialization type of the given repository
        /// </summary>
        /// <param name="rootDir">The root directory</param>
        /// <param name="isYaml">Indicates whether the serialization type should be YAML (else JSON)</param>
        void ChangeSerializationType(string rootDir, bool isYaml);

        /// <summary>
        /// Builds documents without deploying them to target server
        /// </summary>
        /// <param name="allSheets">All Sheets?</param>
        /// <param name="allPublishedSheets">All Published Sheets?</param>
        /// <param name="includeBookmarks">Include bookmarks?</param>
        /// <param name="allBookmarks">All bookmarks?</param>
        /// <param name="RootDir">The root directory</param>
        /// <param name="useLocalExtensions"></param>
        /// <param name="ReduceList">String list with section access users</param>
        /// <param name="Filter">Advanced filter</param>
        /// <param name="skipCustomProperties">Skip local custom properties?</param>
        /// <param name="placeholders">Placeholders that should be resolved for the apps to push</param>
        /// <param name="inplace">Indicates whether the build should happen in place or in the work folder</param>
        /// <param name="publish">Indicates whether the app is published</param>
        /// <param name="removeArtefacts">Indicates whether artefacts should be removed</param>
        /// <param name="sortFilters">Easy filter</param>
        /// <param name="ownerToSet">The owner to set to this app</param>
        /// <returns>QOpsActionResults</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> BuildDocuments(bool allSheets, bool allPublishedSheets, bool includeBookmarks, bool allBookmarks, string RootDir, bool useLocalExtensions, string[] ReduceList, bool reload, bool useBuildDiffs, string[] Filter, bool skipCustomProperties, System.Collections.Generic.Dictionary<string, string> placeholders, bool inplace, bool publish = false, bool removeArtefacts = false, string sortFilters = null, string ownerToSet = null);

        /// <summary>
        /// Builds the extensions without deployment
        /// </summary>
        /// <param name="filters">The advanced filter information</param>
        /// <param name="sortFilter">Easy filter information</param>
        /// <param name="rootDir">The root directory</param>
        /// <param name="skipCustomProperties">Skip local CustomProperties?</param>
        /// <returns>QOpsActionResults</returns>
        System.Collections.Generic.IEnumerable<QopsModule.ExtensionResult> BuildExtensions(System.Collections.Generic.IEnumerable<QopsModule.ExtensionFilter> filters, string sortFilter, string rootDir, bool skipCustomProperties, bool publish);

        /// <summary>
        /// Clone the reopository from the remote to the local folder
        /// </summary>
        /// <param name="folder">The folder to clone to</param>
        /// <param name="gitUri">The Gituri to clone from</param>
        /// <param name="localBranch">The local branch name</param>
        /// <param name="remoteBranch">The remote branch name</param>
        /// <returns></returns>
        int CloneBranch(string folder, string gitUri, string localBranch, string remoteBranch);

        /// <summary>
        /// Commits changes in the repository given from the path to your Qlik Sense developement directory.
        /// </summary>
        /// <param name="rootDir">The root directory</param>
        /// <param name="branch">Name of the branch to use or create</param>
        /// <param name="message">Willbe used as message for the Git Commit</param>
        /// <param name="filter">Qlik Sense filter</param>
        /// <param name="reduce">Use list of given fieldtabs in LoadScript</param>
        /// <param name="ignore"></param>
        /// <param name="sortFilter">SortFilter (easy filter)</param>
        /// <param name="noprepare">Don't prepare objects before commit (for Qlik Sense Contetn Management and Git compare)</param>
        /// <returns>QOpsActionResults</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> Commit(string rootDir, string branch, string message, string[] filter, string[] reduce, string[] ignore, string sortFilter, bool noprepare = false);

        /// <summary>
        /// Commits changes in the repository given from the path to your Qlik Sense library developement directory.
        /// </summary>
        void CommitFolder(string folder, string branch, string message, string[] ignore);

        /// <summary>
        /// Create qvf files from the local development folder - optionally prepare qvf files from deployed apps
        /// </summary>
        /// <param name="folderPath">The path to the qvf files: the root directory</param>
        /// <param name="Filter">The advanced filter to get out required qlik sense apps</param>
        /// <param name="noData">Don't export any data in the qvf (only section access data)</param>
        /// <param name="sortFilters">The easy filter</param>
        /// <returns>QOpsActionResults</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> ExportQVF(string folderPath, string[] Filter, bool noData, string sortFilters);

        /// <summary>
        /// Gets all data connections from the local deveopment folder
        /// </summary>
        /// <param name="filters">The filters to apply</param>
        /// <returns>Data connections from the local development folder</returns>
        System.Collections.Generic.IEnumerable<QopsModule.IQlikSenseBaseOutput> GetDataconnections(System.Collections.Generic.IEnumerable<QopsModule.QlikSensePrepareExtensionFilter> filters);

        /// <summary>
        /// Gets all extensions from the local deveopment folder
        /// </summary>
        /// <param name="filters">The filters to apply</param>
        /// <returns>Extensions from the local development folder</returns>
        System.Collections.Generic.IEnumerable<QopsModule.IQlikSenseBaseOutput> GetExtensions(System.Collections.Generic.IEnumerable<QopsModule.ExtensionFilter> filters);

        /// <summary>
        /// Import from the qvf files to the local development folder
        /// </summary>
        /// <param name="filePaths"></param>
        /// <returns>QOpsActionResults</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> ImportQVF(string[] filePaths, bool noData);

        /// <summary>
        /// Prepare data connections for the repository given in the rootDir
        /// </summary>
        /// <param name="filters">The advanced filter information</param>
        /// <param name="sortFilter">The simple filter information</param>
        /// <param name="rootDir">The root directory</param>
        /// <returns>QOpsActionResults</returns>
        System.Collections.Generic.IEnumerable<QopsModule.ExtensionResult> PrepareDataConnections(System.Collections.Generic.IEnumerable<QopsModule.QlikSensePrepareExtensionFilter> filters, string sortFilter, string rootDir);

        /// <summary>
        /// Prepare documents for the repository given in the rootDir
        /// </summary>
        /// <param name="includeBookmarks">Include bookmarks?</param>
        /// <param name="rootDir">The root directory</param>
        /// <param name="maintainExtensions">Maintain extensions?</param>
        /// <param name="reduce">String list with section access users</param>
        /// <param name="allBookmarks">All bookmarks?</param>
        /// <param name="filter">String list of app names</param>
        /// <param name="allSheets">All sheets?</param>
        /// <param name="allVariables">Include variables?</param>
        /// <param name="noData">No Data?</param>
        /// <param name="skipCustomProperties">Skip custom properties?</param>
        /// <param name="sortFilters">Simple filter for apps (comma-separted list of app ids)</param>
        /// <returns>QOpsActionResults</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> PrepareDocuments(bool includeBookmarks, string rootDir, bool maintainExtensions, string[] reduce, bool allBookmarks, string[] filter, bool allSheets, bool allVariables, bool noData, bool skipCustomProperties, string sortFilters = null);

        /// <summary>
        /// Prepare the extensions for the repository given in the rootDir
        /// </summary>
        /// <param name="filters">The advanced filter information</param>
        /// <param name="sortFilter">The simple filter information</param>
        /// <param name="rootDir">The root directory</param>
        /// <param name="skipCustomProperties">Indicates whether the CustomProperties should be skipped</param>
        /// <returns>QOpsActionResults</returns>
        System.Collections.Generic.IEnumerable<QopsModule.ExtensionResult> PrepareExtensions(System.Collections.Generic.IEnumerable<QopsModule.ExtensionFilter> filters, string sortFilter, string rootDir, bool skipCustomProperties);

        /// <summary>
        /// Activates documents given in the repository to the target server
        /// </summary>
        /// <param name="filters">All Qlik Sense filters of advanced type to be applicable</param>
        /// <param name="sortFilter">The simple filter type to receive the app to publish</param>
        /// <param name="removeArtefacts">Indicates whether artefacts (local resources) should be removed after prepare build and push</param>
        /// <returns>All actions performed with is status</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> PublishDocuments(string[] filters, string sortFilter, bool removeArtefacts = false);

        /// <summary>
        /// Clone a repository to the local development path and import objects to Qlik Sense
        /// </summary>
        /// <param name="RootDir">The path to the Qlik Sense Content Management repository</param>
        /// <param name="Branch">Name of the branch to use or create</param>
        /// <param name="Filter">
        /// The Qlik Sense advanced filter to use in the prepare build and release process.
        /// As sytax we use the QlikView filter syntax. For doing the import, the string given in this
        /// parameter is tranformend into an apssendable Qlik Sense filter.
        /// E.g. 
        /// &lt;c&gt;*InfraScreener* and *store*, -*dashboard*&lt;/c&gt;
        /// All apps having an "InfraScreener" and "store" in the name, but not a "dashboard" are taken into
        /// account for the action.
        /// Each entry (separated by "," will be transformed into a datafields script chunk ($$datafields).
        /// </param>
        /// <param name="ReduceList">
        /// String list with section access users.
        /// The user needs to be given without the tenant prefix (e.g. INTERNAL\, DOMAIN\).
        /// The default identifier (also useable for LDAP/AD systems) can be given as "SAMACCOUNT\USERNAME".
        /// Using this parameter will remove the whole section access from the apss to import.
        /// Instead a section access script will be generated (chunked into a $$sectionaccess placeholder)
        /// that contains the information given.
        /// </param>
        /// <param name="IgnoreList">
        /// Ignore pulling changes to changes in the development folder for the given item types.
        /// Valid item types are "Extensions","Sheets","DataConnections","LoadScript","Variables","Bookmarks","Reload", "Master Items", "Events"
        /// Multiple item types are possible.
        /// </param>
        /// <param name="remoteBranch">Name of the remote branch to use or create</param>
        /// <param name="Url">Git url of the remote repository</param>
        /// <param name="placeholders">Placeholders that should be resolved for the objects to push</param>
        /// <param name="sortfilter">Simple filter to catch the app</param>
        /// <returns>All actions performed with their status</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> Pull(string RootDir, string Branch, string[] Filter, string[] ReduceList, string[] IgnoreList, string remoteBranch, string Url, System.Collections.Generic.Dictionary<string, string> placeholders, string sortfilter, bool nobuild = false);

        /// <summary>
        /// Push changes in the repository given from the path to your Qlik Sense development directory.
        /// </summary>
        /// <param name="RootDir">The root directory</param>
        /// <param name="Branch">Name of the branch to use or create</param>
        /// <param name="Message">Willbe used as message for the Git Commit</param>
        /// <param name="Filter"></param>
        /// <param name="ReduceList">Use list of given fieldtabs in LoadScript</param>
        /// <param name="IgnoreList"></param>
        /// <param name="remoteBranch">Name of branch to use for pull and push</param>
        /// <param name="Url">Url to Git remote repo</param>
        /// <param name="sortfilter">SortFilter (easy filter)</param>
        /// <param name="noprepare">Don't prepare objects before commit (for Qlik Sense Contetn Management and Git compare)</param>
        /// <returns>QOpsActionResults</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> Push(string RootDir, string Branch, string Message, string[] Filter, string[] ReduceList, string[] IgnoreList, string remoteBranch, string Url, string sortfilter, bool noprepare = false);

        /// <summary>
        /// Pushes changes in the repository given from the path to your Qlik Sense library folder
        /// </summary>
        void PushFolder(string Folder, string Branch, string Message, string[] IgnoreList, string GitUrl, string remote);

        /// <summary>
        /// Register all local files in the Qlik Sense Engine and the install all objects in multiple sheets
        /// </summary>
        /// <param name="allSheets">All sheets?</param>
        /// <param name="allPublishedSheets">All published sheets?</param>
        /// <param name="reload">Reload?</param>
        /// <param name="RootDir">The root directory</param>
        /// <param name="Branch">The branch name</param>
        /// <param name="Filter">The advanced filter</param>
        /// <param name="skipCustomProperties">Indicates whether CustomProperties should be skipped</param>
        /// <param name="ReduceList">List of people to reduce the data for in the Qlik Sense app</param>
        /// <param name="IgnoreList">List of item types to ignore in the app changed detection mechanism</param>
        /// <param name="remoteBranch">The remote branch name</param>
        /// <param name="Url">The git remote url</param>
        /// <param name="Target">The target folder (space name)</param>
        /// <param name="placeholders">Placeholders that should be resolved for the app</param>
        /// <param name="nopull">Indicates whether the repository should be pulled</param>
        /// <param name="inplace">Indicates whether the release should happen in place or in the work folder</param>
        /// <param name="removeArtefacts"></param>
        /// <param name="sortFilter"></param>
        /// <returns>Actions performed</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> Release(bool allSheets, bool allPublishedSheets, bool reload, string RootDir, string Branch, string[] Filter, bool skipCustomProperties, string[] ReduceList, string[] IgnoreList, string remoteBranch, string Url, string Target, System.Collections.Generic.Dictionary<string, string> placeholders, bool nopull, bool inplace, bool removeArtefacts = false, string sortFilter = null);

        /// <summary>
        /// Register all local files in the Qlik Sense Engine and the install all objects in multiple sheets, without any fetch and pull
        /// </summary>
        /// <param name="allSheets">All sheets?</param>
        /// <param name="allPublishedSheets">All published sheets?</param>
        /// <param name="reload">Reload?</param>
        /// <param name="rootDir">The root directory</param>
        /// <param name="target">The target folder</param>
        /// <param name="reduceList">List of people to reduce the data for in the Qlik Sense app</param>
        /// <param name="filter">The advanced filter</param>
        /// <param name="skipCustomProperties">Indicates whether CustomProperties should be skipped</param>
        /// <param name="placeholders">Placeholders that should be resolved for the app</param>
        /// <param name="inplace">Indicates whether the release should happen in place or in the work folder</param>
        /// <param name="removeArtefacts">Indicates whether artefacts should be removed after release</param>
        /// <param name="sortFilter">The simple filter</param>
        /// <returns>Actions performed</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> Release(bool allSheets, bool allPublishedSheets, bool reload, string rootDir, string target, string[] reduceList, string[] filter, bool skipCustomProperties, System.Collections.Generic.Dictionary<string, string> placeholders, bool inplace, bool removeArtefacts = false, string sortFilter = null);

        /// <summary>
        /// Triggeres a reload task on the Qlik Sense server from the local app. If the local app does
        /// not exist and if the parameter is given an import will be done before.
        /// </summary>
        /// <param name="rootDir">The root directory</param>
        /// <param name="Name">The app name to reload</param>
        /// <param name="ServiceUrl">The target url for the qservice-api (http(s)://[fqdn-of-qlik-sense-engine]:4243/qrs</param>
        /// <param name="detached">indicates whether reload should be done in the background</param>
        /// <param name="placeholders">Placeholders that should be resolved for the app</param>
        /// <param name="wait">Wait for reload job to end?</param>
        /// <param name="showLogs">Show logs? Only available if wait is set explicitly or implicitly (only detached is set to false)</param>
        /// <param name="tail">Tail the last X lines of log (0 = all)</param>
        /// <param name="sortFilters"></param>
        /// <returns>The actions performed</returns>
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> Reload(string rootDir, string Name, string ServiceUrl, bool detached, System.Collections.Generic.Dictionary<string, string> placeholders, bool wait, bool showLogs, int tail, string sortFilters = null);
        System.Collections.Generic.IEnumerable<QopsModule.QopsActionResult> RemoveApps(string[] filters, string sortValue);
        System.Collections.Generic.List<QopsModule.Helpers.IAppInfo> ShowApps(string rootDir, string[] filter);
        void SetAppOwner(string appId, string owner);
    }

    public interface IQopsHelper {
        QopsModule.Helpers.Logger Logger { get; set; }

        /// <summary>
        /// Gets a static content from given url
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        System.IO.Stream GetStaticContentFromUrl(string url);

        /// <summary>
        /// Gets the entries to import from the app hash
        /// </summary>
        /// <param name="appHash"></param>
        /// <returns></returns>
        System.Collections.Generic.IEnumerable<QopsModule.Helpers.QsContentLibraryEntry> GetAppHashContentEntries(QopsModule.Dtos.AppHash appHash);

        /// <summary>
        /// Gets the app hash object from given stream
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        string GetAppHashFromStream(System.IO.Stream stream);

        /// <summary>
        /// Uploads a static content with description given by local file system
        /// </summary>
        /// <param name="appid"></param>
        /// <param name="content"></param>
        void UploadStaticContent(string appid, QopsModule.Helpers.QsContentLibraryEntry content);

        /// <summary>
        /// Gets the appHash from Qlik Sense
        /// </summary>
        /// <returns></returns>
        string GetAppHashFromQlik(string appId);
    }

    /// <summary>
    /// A qlik sense selection
    /// </summary>
    public interface ISelection {
        /// <summary>
        /// Indicates whether this is an expression selection, or a field selection.
        /// </summary>
        bool IsExpression { get; set; }

        /// <summary>
        /// Name of the corresponding field for field selections
        /// </summary>
        string Field { get; set; }

        /// <summary>
        /// Gets the string values that correspond to selected values (e.g. list of country numbers that were selected for a field)
        /// Not providing enough value information or an expression will throw an error.
        /// </summary>
        /// <returns></returns>
        System.Collections.Generic.IEnumerable<string> GetStringValues();

        /// <summary>
        /// Returns concatenated and escaped string values of the selections that are described by this instance
        /// Not providing enough value information or an expression will throw an error. 
        /// </summary>
        /// <returns></returns>
        string GetSelectionsString();
    }
}
