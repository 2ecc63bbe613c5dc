using System;
using System.Runtime.Serialization;

namespace QmsApi
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentAccessEntry", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public class DocumentAccessEntry
    {
        
        private DocumentAccessEntryMode AccessModeField;
        
        private System.DayOfWeek[] DayOfWeekConstraintsField;
        
        private bool IsAnonymousField;
        
        private System.DateTime TimeConstraintFromField;
        
        private System.DateTime TimeConstraintToField;
        
        private string UserNameField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public DocumentAccessEntryMode AccessMode
        {
            get
            {
                return this.AccessModeField;
            }
            set
            {
                this.AccessModeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DayOfWeek[] DayOfWeekConstraints
        {
            get
            {
                return this.DayOfWeekConstraintsField;
            }
            set
            {
                this.DayOfWeekConstraintsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsAnonymous
        {
            get
            {
                return this.IsAnonymousField;
            }
            set
            {
                this.IsAnonymousField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime TimeConstraintFrom
        {
            get
            {
                return this.TimeConstraintFromField;
            }
            set
            {
                this.TimeConstraintFromField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime TimeConstraintTo
        {
            get
            {
                return this.TimeConstraintToField;
            }
            set
            {
                this.TimeConstraintToField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserName
        {
            get
            {
                return this.UserNameField;
            }
            set
            {
                this.UserNameField = value;
            }
        }
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentNode", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public class DocumentNode
    {
        
        private System.Guid FolderIDField;
        
        private System.Guid IDField;
        
        private bool IsOrphanField;
        
        private bool IsSubFolderField;
        
        private string NameField;
        
        private string RelativePathField;
        
        private int TaskCountField;
        
        private DocumentType TypeField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid FolderID
        {
            get
            {
                return this.FolderIDField;
            }
            set
            {
                this.FolderIDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid ID
        {
            get
            {
                return this.IDField;
            }
            set
            {
                this.IDField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsOrphan
        {
            get
            {
                return this.IsOrphanField;
            }
            set
            {
                this.IsOrphanField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsSubFolder
        {
            get
            {
                return this.IsSubFolderField;
            }
            set
            {
                this.IsSubFolderField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name
        {
            get
            {
                return this.NameField;
            }
            set
            {
                this.NameField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RelativePath
        {
            get
            {
                return this.RelativePathField;
            }
            set
            {
                this.RelativePathField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TaskCount
        {
            get
            {
                return this.TaskCountField;
            }
            set
            {
                this.TaskCountField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public DocumentType Type
        {
            get
            {
                return this.TypeField;
            }
            set
            {
                this.TypeField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentMetaData", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public class DocumentMetaData
    {
        
        private DocumentMetaData.DocumentMetaDataAuthorization AuthorizationField;
        
        private DocumentMetaData.DocumentMetaDataCollaboration CollaborationField;
        
        private DocumentMetaData.DocumentMetaDataDocumentInfo DocumentInfoField;
        
        private DocumentMetaData.DocumentMetaDataLicensing LicensingField;
        
        private System.Guid QVSIDField;
        
        private DocumentMetaDataScope ScopeField;
        
        private DocumentMetaData.DocumentMetaDataServer ServerField;
        
        private DocumentNode UserDocumentField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public DocumentMetaData.DocumentMetaDataAuthorization Authorization
        {
            get
            {
                return this.AuthorizationField;
            }
            set
            {
                this.AuthorizationField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public DocumentMetaData.DocumentMetaDataCollaboration Collaboration
        {
            get
            {
                return this.CollaborationField;
            }
            set
            {
                this.CollaborationField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public DocumentMetaData.DocumentMetaDataDocumentInfo DocumentInfo
        {
            get
            {
                return this.DocumentInfoField;
            }
            set
            {
                this.DocumentInfoField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public DocumentMetaData.DocumentMetaDataLicensing Licensing
        {
            get
            {
                return this.LicensingField;
            }
            set
            {
                this.LicensingField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid QVSID
        {
            get
            {
                return this.QVSIDField;
            }
            set
            {
                this.QVSIDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public DocumentMetaDataScope Scope
        {
            get
            {
                return this.ScopeField;
            }
            set
            {
                this.ScopeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public DocumentMetaData.DocumentMetaDataServer Server
        {
            get
            {
                return this.ServerField;
            }
            set
            {
                this.ServerField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public DocumentNode UserDocument
        {
            get
            {
                return this.UserDocumentField;
            }
            set
            {
                this.UserDocumentField = value;
            }
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.Runtime.Serialization.DataContractAttribute(Name="DocumentMetaData.DocumentMetaDataAuthorization", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public class DocumentMetaDataAuthorization
        {
            
            private DocumentAccessEntry[] AccessField;

            [System.Runtime.Serialization.DataMemberAttribute()]
            public DocumentAccessEntry[] Access
            {
                get
                {
                    return this.AccessField;
                }
                set
                {
                    this.AccessField = value;
                }
            }
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.Runtime.Serialization.DataContractAttribute(Name="DocumentMetaData.DocumentMetaDataCollaboration", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public class DocumentMetaDataCollaboration
        {
            
            private DocumentCollaborationCreationMode CreationModeField;
            
            private string[] CreatorUserNamesField;

            [System.Runtime.Serialization.DataMemberAttribute()]
            public DocumentCollaborationCreationMode CreationMode
            {
                get
                {
                    return this.CreationModeField;
                }
                set
                {
                    this.CreationModeField = value;
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public string[] CreatorUserNames
            {
                get
                {
                    return this.CreatorUserNamesField;
                }
                set
                {
                    this.CreatorUserNamesField = value;
                }
            }
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.Runtime.Serialization.DataContractAttribute(Name="DocumentMetaData.DocumentMetaDataDocumentInfo", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public class DocumentMetaDataDocumentInfo
        {
            
            private DocumentAttribute[] AttributesField;
            
            private string CategoryField;
            
            private string DescriptionField;
            
            private string SourceNameField;

            [System.Runtime.Serialization.DataMemberAttribute()]
            public DocumentAttribute[] Attributes
            {
                get
                {
                    return this.AttributesField;
                }
                set
                {
                    this.AttributesField = value;
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public string Category
            {
                get
                {
                    return this.CategoryField;
                }
                set
                {
                    this.CategoryField = value;
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public string Description
            {
                get
                {
                    return this.DescriptionField;
                }
                set
                {
                    this.DescriptionField = value;
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public string SourceName
            {
                get
                {
                    return this.SourceNameField;
                }
                set
                {
                    this.SourceNameField = value;
                }
            }
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.Runtime.Serialization.DataContractAttribute(Name="DocumentMetaData.DocumentMetaDataLicensing", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public class DocumentMetaDataLicensing
        {
            
            private bool AllowDynamicCALAssignmentField;
            
            private AssignedNamedCAL[] AssignedCALsField;
            
            private int CALsAllocatedField;
            
            private int CALsEmbeddedField;
            
            private AssignedNamedCAL[] RemovedAssignedCALsField;

            [System.Runtime.Serialization.DataMemberAttribute()]
            public bool AllowDynamicCALAssignment
            {
                get
                {
                    return this.AllowDynamicCALAssignmentField;
                }
                set
                {
                    this.AllowDynamicCALAssignmentField = value;
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public AssignedNamedCAL[] AssignedCALs
            {
                get
                {
                    return this.AssignedCALsField;
                }
                set
                {
                    this.AssignedCALsField = value;
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public int CALsAllocated
            {
                get
                {
                    return this.CALsAllocatedField;
                }
                set
                {
                    this.CALsAllocatedField = value;
                }
            }
            
            [System.Runtime.Serialization.DataMemberAttribute()]
            public int CALsEmbedded
            {
                get
                {
                    return this.CALsEmbeddedField;
                }
                set
                {
                    this.CALsEmbeddedField = value;
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public AssignedNamedCAL[] RemovedAssignedCALs
            {
                get
                {
                    return this.RemovedAssignedCALsField;
                }
                set
                {
                    this.RemovedAssignedCALsField = value;
                }
            }
        }
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.Runtime.Serialization.DataContractAttribute(Name="DocumentMetaData.DocumentMetaDataServer", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public class DocumentMetaDataServer
        {
            
            private DocumentMetaData.DocumentMetaDataServer.DocumentMetaDataServerAccess AccessField;
            
            private DocumentMetaData.DocumentMetaDataServer.DocumentMetaDataServerDocumentLoad[] DocumentLoadField;
            
            private bool EnableAuditLoggingField;
            
            private ServerDocumentLoadMode ServerDocumentLoadModeField;

            [System.Runtime.Serialization.DataMemberAttribute()]
            public DocumentMetaData.DocumentMetaDataServer.DocumentMetaDataServerAccess Access
            {
                get
                {
                    return this.AccessField;
                }
                set
                {
                    this.AccessField = value;
                }
            }
            
            [System.Runtime.Serialization.DataMemberAttribute()]
            public DocumentMetaData.DocumentMetaDataServer.DocumentMetaDataServerDocumentLoad[] DocumentLoad
            {
                get
                {
                    return this.DocumentLoadField;
                }
                set
                {
                    this.DocumentLoadField = value;
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public bool EnableAuditLogging
            {
                get
                {
                    return this.EnableAuditLoggingField;
                }
                set
                {
                    this.EnableAuditLoggingField = value;
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public ServerDocumentLoadMode ServerDocumentLoadMode
            {
                get
                {
                    return this.ServerDocumentLoadModeField;
                }
                set
                {
                    this.ServerDocumentLoadModeField = value;
                }
            }

            [System.Diagnostics.DebuggerStepThroughAttribute()]
            [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
            [System.Runtime.Serialization.DataContractAttribute(Name="DocumentMetaData.DocumentMetaDataServer.DocumentMetaDataServerAccess", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
            public class DocumentMetaDataServerAccess
            {
                
                private int DocumentTimeoutField;
                
                private DocumentDownloadAccess DownloadField;
                
                private string[] DownloadUsersField;
                
                private bool EnableSessionCollaborationField;
                
                private DocumentDownloadAccess ExportField;
                
                private string[] ExportUsersField;
                
                private uint MaxConcurrentSessionsField;
                
                private DocumentAccessMethods MethodsField;
                
                private int SessionTimeoutField;
                
                private string ZeroFootprintClientURLField;

                [System.Runtime.Serialization.DataMemberAttribute()]
                public int DocumentTimeout
                {
                    get
                    {
                        return this.DocumentTimeoutField;
                    }
                    set
                    {
                        this.DocumentTimeoutField = value;
                    }
                }
                
                [System.Runtime.Serialization.DataMemberAttribute()]
                public DocumentDownloadAccess Download
                {
                    get
                    {
                        return this.DownloadField;
                    }
                    set
                    {
                        this.DownloadField = value;
                    }
                }

                [System.Runtime.Serialization.DataMemberAttribute()]
                public string[] DownloadUsers
                {
                    get
                    {
                        return this.DownloadUsersField;
                    }
                    set
                    {
                        this.DownloadUsersField = value;
                    }
                }

                [System.Runtime.Serialization.DataMemberAttribute()]
                public bool EnableSessionCollaboration
                {
                    get
                    {
                        return this.EnableSessionCollaborationField;
                    }
                    set
                    {
                        this.EnableSessionCollaborationField = value;
                    }
                }

                [System.Runtime.Serialization.DataMemberAttribute()]
                public DocumentDownloadAccess Export
                {
                    get
                    {
                        return this.ExportField;
                    }
                    set
                    {
                        this.ExportField = value;
                    }
                }
                 
                [System.Runtime.Serialization.DataMemberAttribute()]
                public string[] ExportUsers
                {
                    get
                    {
                        return this.ExportUsersField;
                    }
                    set
                    {
                        this.ExportUsersField = value;
                    }
                }

                [System.Runtime.Serialization.DataMemberAttribute()]
                public uint MaxConcurrentSessions
                {
                    get
                    {
                        return this.MaxConcurrentSessionsField;
                    }
                    set
                    {
                        this.MaxConcurrentSessionsField = value;
                    }
                }
             
                [System.Runtime.Serialization.DataMemberAttribute()]
                public DocumentAccessMethods Methods
                {
                    get
                    {
                        return this.MethodsField;
                    }
                    set
                    {
                        this.MethodsField = value;
                    }
                }

                [System.Runtime.Serialization.DataMemberAttribute()]
                public int SessionTimeout
                {
                    get
                    {
                        return this.SessionTimeoutField;
                    }
                    set
                    {
                        this.SessionTimeoutField = value;
                    }
                }

                [System.Runtime.Serialization.DataMemberAttribute()]
                public string ZeroFootprintClientURL
                {
                    get
                    {
                        return this.ZeroFootprintClientURLField;
                    }
                    set
                    {
                        this.ZeroFootprintClientURLField = value;
                    }
                }
            }
            
            [System.Diagnostics.DebuggerStepThroughAttribute()]
            [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
            [System.Runtime.Serialization.DataContractAttribute(Name="DocumentMetaData.DocumentMetaDataServer.DocumentMetaDataServerDocumentLoad", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
            public class DocumentMetaDataServerDocumentLoad
            {
                
                private DocumentLoadMode ModeField;
                
                private System.Guid QlikViewServerClusterNodeIdField;

                [System.Runtime.Serialization.DataMemberAttribute()]
                public DocumentLoadMode Mode
                {
                    get
                    {
                        return this.ModeField;
                    }
                    set
                    {
                        this.ModeField = value;
                    }
                }

                [System.Runtime.Serialization.DataMemberAttribute()]
                public System.Guid QlikViewServerClusterNodeId
                {
                    get
                    {
                        return this.QlikViewServerClusterNodeIdField;
                    }
                    set
                    {
                        this.QlikViewServerClusterNodeIdField = value;
                    }
                }
            }
        }

    }
}
namespace QmsApi
{

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentAttribute", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public class DocumentAttribute
    {
        
        private string NameField;
        
        private string ValueField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name
        {
            get
            {
                return this.NameField;
            }
            set
            {
                this.NameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Value
        {
            get
            {
                return this.ValueField;
            }
            set
            {
                this.ValueField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="AssignedNamedCAL", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.CALs")]
    public class AssignedNamedCAL : CAL
    {
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="CAL", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.CALs")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(LeasedNamedCAL))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AssignedUsageCAL))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DocumentCAL))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AssignedNamedCAL))]
    public class CAL
    {
        
        private System.DateTime LastUsedField;
        
        private string MachineIDField;
        
        private System.DateTime QuarantinedUntilField;
        
        private string UserNameField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime LastUsed
        {
            get
            {
                return this.LastUsedField;
            }
            set
            {
                this.LastUsedField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MachineID
        {
            get
            {
                return this.MachineIDField;
            }
            set
            {
                this.MachineIDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime QuarantinedUntil
        {
            get
            {
                return this.QuarantinedUntilField;
            }
            set
            {
                this.QuarantinedUntilField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserName
        {
            get
            {
                return this.UserNameField;
            }
            set
            {
                this.UserNameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="LeasedNamedCAL", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.CALs")]
    public class LeasedNamedCAL : CAL
    {
        
        private System.DateTime LeasedAtField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime LeasedAt
        {
            get
            {
                return this.LeasedAtField;
            }
            set
            {
                this.LeasedAtField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="AssignedUsageCAL", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.CALs")]
    public class AssignedUsageCAL : CAL
    {
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentCAL", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects.CALs")]
    public class DocumentCAL : CAL
    {
        private string DocumentNameField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DocumentName
        {
            get
            {
                return this.DocumentNameField;
            }
            set
            {
                this.DocumentNameField = value;
            }
        }
    }

}
