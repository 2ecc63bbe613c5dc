namespace QmsApi {
    
    
    /// <summary>
    /// Identifies to what aspect an object in the Qlikview system a query is directed at.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.FlagsAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="QueryTarget", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
    public enum QueryTarget : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Resource = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClusterMember = 1,
    }
    
    /// <summary>
    /// Defines which authentication type shoud be used in the Web server module.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="QvWsAuthenticationType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum QvWsAuthenticationType1 : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ntlm = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Header = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CustomUser = 2,
    }
    
    /// <summary>
    /// Defines the various severity levels of a log.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="QvWsLogginLevel", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum QvWsLogginLevel : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Information = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Warning = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 2,
    }

    /// <summary>
    /// Defines which type of login that shoud be used used in the Web server module.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="QvWsLoginType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum QvWsLoginType : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Default = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Alternate = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Custom = 2,
    }
    
    /// <summary>
    /// Which SQL connection method to use
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SQLConnectionModel", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum SQLConnectionModel : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DefaultMethod = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        dbnmpntw = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        dbmssocn = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        dbmsspxn = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        dbmsvinn = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        dbmsrpcn = 5,
    }
    
    /// <summary>
    /// Whether to include columns only or column and data.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SectionAccessScope", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
    public enum SectionAccessScope : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IncludeColumns = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IncludeData = 2,
    }

    /// <summary>
    /// Identifies the Document Load Mode.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServerDocumentLoadMode", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum ServerDocumentLoadMode : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Allow = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Preload = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Granular = 2,
    }
    
    /// <summary>
    /// Identifies a service composition type, that is whether the service is a single deployment or the service is a part of a larger set of services.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServiceComposition", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
    public enum ServiceComposition : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Single = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Cluster = 2,
    }
    
    /// <summary>
    /// Defines the status of a service, and some of the errors that could be encountered when querying and interfacing with QlikView Services.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.FlagsAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServiceStatusFlag", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
    public enum ServiceStatusFlag : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OK = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OffDuty = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CouldNotContact = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RestartNeeded = 8,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unlicensed = 16,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QVPRUnavailable = 32,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        StartupFailed = 64,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LEFInvalid = 128,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Initializing = 256,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ManyQMS = 512,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GracefulStop = 1024,
    }
    
    /// <summary>
    /// Defines the type of service running in the Qlikview system.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.FlagsAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServiceTypes", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum ServiceTypes : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QlikViewManagementService = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QlikViewDistributionService = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QlikViewServer = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QlikViewDirectoryServiceConnector = 8,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QlikViewWebServer = 16,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RemoteQlikViewManagementService = 32,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LicenseService = 64,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        All = 65535,
    }

    /// <summary>
    /// Identifies the destination type of the distribution task.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskDistributionDestinationType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum TaskDistributionDestinationType : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QlikViewServer = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Folder = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Mail = 3,
    }

    /// <summary>
    /// Identifies the output type of the distribution task.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskDistributionOutputType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum TaskDistributionOutputType : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QlikViewDocument = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PDFReport = 1,
    }
    
    /// <summary>
    /// Identifies the reduction type.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskReductionType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum TaskReductionType : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ByField = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ByBookmark = 2,
    }

    /// <summary>
    /// Defines the reload mode of a task.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskReloadMode", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum TaskReloadMode : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Full = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Partial = 2,
    }
    
    /// <summary>
    /// Identifies the type of node in a status.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskStatusNodeType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum TaskStatusNodeType : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QDS = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Category = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Task = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DependentTask = 3,
    }
    
    /// <summary>
    /// Identifies the level of detail to include in the returned task status.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.FlagsAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskStatusScope", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum TaskStatusScope : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        General = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Extended = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        All = 65535,
    }
    
    /// <summary>
    /// Identifies the state of a task run.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskStatusValue", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum TaskStatusValue : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Waiting = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Running = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Aborting = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Failed = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Warning = 5,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Completed = 6,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Queued = 7,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Disabled = 8,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unrunnable = 9,
    }

    /// <summary>
    /// Identifies the type of trigger.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskTriggerType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum TaskTriggerType : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OnceTrigger = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        HourlyTrigger = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DailyTrigger = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WeeklyTrigger = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MonthlyTrigger = 5,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ContinuousTrigger = 6,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExternalEventTrigger = 7,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TaskFinishedTrigger = 8,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TaskFailedTrigger = 9,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AndTrigger = 10,
    }

    /// <summary>
    /// Defines the type of task.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum TaskType : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Undefined = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DocumentTask = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExternalProgramTask = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DBCommandTask = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PauseTask = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QvdCreationTask = 5,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TemplateTask = 6,
    }

    /// <summary>
    /// Identifies which track to be displayed in the Task wizard
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskWizardTrack", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum TaskWizardTrack : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReloadOnly = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        StaticDistribution = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReduceWithStaticDistribution = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReduceWithDynamicDistribution = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DynamicDistribution = 5,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PersonalDocuments = 6,
    }
    
    /// <summary>
    /// Enumeration of the possible value types returned when resolution a security identifier to a user.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="UserIdentityValueType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum UserIdentityValueType : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SecurityIdentifier = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DisplayName = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SAMAccountName = 8,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmailAddress = 16,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserPrincipalName = 128,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmailAddressNoValidate = 2048,
    }
    
    /// <summary>
    /// Identifies the Type of Object a permission resides on.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ePermissionObjectType", Namespace="http://schemas.datacontract.org/2004/07/PIX")]
    public enum ePermissionObjectType : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SourceDocumentFolder = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserDocumentFolder = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QlikViewServer = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MailServer = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AuthTable = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AuthColumn = 5,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AuthView = 6,
    }
    
    /// <summary>
    /// Defines the status of a service, and some of the errors that could be encountered when querying and interfacing with QlikView services.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public enum eStatusFlag : int {
        
        /// <remarks/>
        CouldNotContact = 0,
        
        /// <remarks/>
        OK = 1,
        
        /// <remarks/>
        RestartNeeded = 2,
        
        /// <remarks/>
        OffDuty = 3,
        
        /// <remarks/>
        Multiple = 4,
        
        /// <remarks/>
        Unlicensed = 5,
        
        /// <remarks/>
        ManyQMS = 6,
        
        /// <remarks/>
        GracefulStop = 7,
    }
}
namespace QopsModule {
    
    
    /// <summary>
    /// Options for different EOL styles
    /// </summary>
    public enum EOLStyle {
        
        /// <summary>
        /// Carriage Return and Line Feed: \r\n. Used in DOS/Windows text.
        /// </summary>
        CRLF,
        
        /// <summary>
        /// Unix style line feed only \n
        /// </summary>
        LF,
    }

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

    public enum QlikSenseAuthMode {
        Certificate,
        QopsProxyViaAzureAD,
        JWT
    }

    /// <summary>
    /// Current status of a reload execution
    /// </summary>
    public enum QlikStatus {
        NeverStarted,
        Triggered,
        Started,
        Queued,
        AbortInitiated,
        Aborting,
        Aborted,
        FinishedSuccess,
        FinishedFail,
        Skipped,
        Retry,
        Error,
        Reset
    }

    /// <summary>
    /// The QOM mode to use for cmdlets and actions
    /// </summary>
    public enum QopsMode {
        QlikSaaS = 3,

        QlikView = 2,

        QlikSense = 1
    }

    /// <summary>
    /// Serialization type for meta data
    /// </summary>
    public enum SerializationType {

        /// <summary>
        /// JavaScript Object Notation electronic data interchange format
        /// </summary>
        Json,

        /// <summary>
        /// YAML Ain't Markup Language object notation electronic data interchange format
        /// </summary>
        Yaml
    }
}
namespace QopsModule.Helpers {
    /// <summary>
    /// Interface to determine properties on which one can filter an app list
    /// </summary>
    public interface IAppFilter {
        string Id { get; set; }
        string Name { get; set; }
        QopsModule.QopsOwner Owner { get; set; }
        bool Published { get; set; }
        string Stream { get; set; }
    }

    /// <summary>
    /// A basic app information interface
    /// </summary>
    public interface IAppInfo {
        string Name { get; set; }
    }

    /// <summary>
    /// Object to handle the retrieval of content library data
    /// </summary>
    public interface IQsLibraryContentHelper {
        void Dispose();
        System.Collections.Generic.IEnumerable<QopsModule.Helpers.QsContentLibraryEntry> GetContentLibraryEntries();
    }

    /// <summary>
    /// Basically detects whether a string is encrypted or not
    /// and if not, encrypts them based on the environment information where the program is running
    /// </summary>
    public interface ISecureStringEncryptionHelper {
        /// <summary>
        /// Convert a secureString to an encrypted string based on the currently running user and machine
        /// </summary>
        /// <param name="secureString"></param>
        /// <returns></returns>
        string ConvertFromSecureStringToEncryptedString(System.Security.SecureString secureString);

        /// <summary>
        /// Decrypt an encrypted string based on the currently running user and machine
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <returns></returns>
        string DecryptEncryptedString(string encryptedString);

        /// <summary>
        /// Encrypt a string based on the currently running user and machine
        /// </summary>
        /// <param name="clearText"></param>
        /// <returns></returns>
        string EncryptString(string clearText);
    }
}
namespace QopsModule.Helpers.Serialization {
    /// <summary>
    /// Interface to a service that handles serialization and deserialization of qops objects
    /// </summary>
    public interface ISerializationService {
        /// <summary>
        /// Serializes the given object to string form (using services' serialization type)
        /// </summary>
        /// <param name="obj">The object to serialize</param>
        /// <param name="shouldReplaceAppId">Indicates whether the appid should be replaced with current (!) environment placeholder</param>
        /// <returns></returns>
        string Serialize(object obj, bool shouldReplaceAppId = false);

        /// <summary>
        /// Serializes the given object to YAML string form
        /// </summary>
        /// <param name="obj">The object to serialize</param>
        /// <returns></returns>
        string SerializeToYaml(object obj);

        /// <summary>
        /// Serializes the given object to JSON string form
        /// </summary>
        /// <param name="obj">The object to serialize</param>
        /// <returns></returns>
        string SerializeToJson(object obj);

        /// <summary>
        /// Deserializes the string with the services serialization type
        /// </summary>
        /// <typeparam name="T">Object to deserialize the stirng to</typeparam>
        /// <param name="obj">The object in string form</param>
        /// <returns>The deserialized object</returns>
        T Deserialize<T>(string obj);

        /// <summary>
        /// Deserializes the string with the services serialization type
        /// </summary>
        /// <param name="obj">The object in string form</param>
        /// <returns>The deserialized object</returns>
        object Deserialize(string obj, System.Type objectType);

        /// <summary>
        /// Desrializes the string with JSON
        /// </summary>
        /// <typeparam name="T">Object to deserialize the stirng to</typeparam>
        /// <param name="obj">The object in string form</param>
        /// <returns>The deserialized object</returns>
        T DeserializeJson<T>(string obj);

        /// <summary>
        /// Desrializes the string with YAML
        /// </summary>
        /// <typeparam name="T">Object to deserialize the stirng to</typeparam>
        /// <param name="obj">The object in string form</param>
        /// <returns>The deserialized object</returns>
        T DeserializeYaml<T>(string obj);
        object DeserializeJson(string obj, System.Type objectType);
        object DeserializeYaml(string obj, System.Type objectType);
        string FileExtension { get; }
    }
}
