namespace QmsApi {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CALConfigurationScope", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    [System.FlagsAttribute()]
    public enum CALConfigurationScope : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DocumentCALs = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NamedCALs = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SessionCALs = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UsageCALs = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        All = 65535,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CPUPriority", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
        public enum CPUPriority : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            High = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Normal = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Low = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CategoriesScope", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
        public enum CategoriesScope : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            All = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Used = 1,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DSPType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public enum DSPType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            AD = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Custom = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Odbc = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Ldap = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Local = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            NT = 5,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DSResourceType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public enum DSResourceType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            AD = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Custom = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Odbc = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Ldap = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Local = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            NT = 5,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DirectoryServiceObjectType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public enum DirectoryServiceObjectType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Undefined = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Named = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Authenticated = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Anonymous = 3,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentAccessEntryMode", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public enum DocumentAccessEntryMode : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Always = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Restricted = 1,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentAccessMethods", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    [System.FlagsAttribute()]
    public enum DocumentAccessMethods : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Download = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PluginClient = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ZeroFootprintClient = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MobileClient = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        All = 65535,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentClearOptions", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
    [System.FlagsAttribute()]
    public enum DocumentClearOptions : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnlockAll = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClearSelectionsWithUnlockBefore = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClearSelections = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClearAllOneAndAlwaysOne = 8,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentCollaborationCreationMode", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public enum DocumentCollaborationCreationMode : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            All = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Restricted = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            None = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentDownloadAccess", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
        public enum DocumentDownloadAccess : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            All = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Restricted = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            None = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentFolderScope", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    [System.FlagsAttribute()]
    public enum DocumentFolderScope : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        General = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Services = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Administrators = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        All = 65535,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentFolderType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public enum DocumentFolderType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            User = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Source = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentLoadMode", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public enum DocumentLoadMode : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Allow = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Never = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Preload = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentMetaDataScope", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    [System.FlagsAttribute()]
    public enum DocumentMetaDataScope : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Authorization = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DocumentInfo = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Collaboration = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Server = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Licensing = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        All = 65535,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentState", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
        public enum DocumentState : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            NoAttemptToOpenHasBeenMade = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            OpenedSuccessfully = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            CouldNotOpenDocument = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            CouldNotGetSlot = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Closed = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            OtherError = 6,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentTaskScope", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    [System.FlagsAttribute()]
    public enum DocumentTaskScope : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        General = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Reload = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Reduce = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Distribute = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DocumentInfo = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Triggering = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Server = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        All = 65535,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public enum DocumentType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            User = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Source = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EDXTaskStartResult", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public enum EDXTaskStartResult : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Success = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            TaskNotFound = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            TaskIsAlreadyRunning = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            NoEDXTriggerFound = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            CouldNotDetermineTaskByName = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            FailedToContactDistributionService = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            OtherError = 9,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EnabledState", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
        public enum EnabledState : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Any = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Enabled = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            Disabled = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FieldContentType", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
        public enum FieldContentType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            All = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
            CurrentSelections = 1,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FieldValueState", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.Enums")]
    [System.FlagsAttribute()]
    public enum FieldValueState : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InternalUnknown = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Selected = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Optional = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Excluded = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Locked = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Alternative = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Deselected = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InternalSelectedExcluded = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        All = 127,
    }
    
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
