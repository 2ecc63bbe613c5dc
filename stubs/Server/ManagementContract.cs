// Stands in for the desktop product's management service: its SOAP contract and data contracts, with the namespaces of the client in src/QmsApi.
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace StandIn.Server
{
    /// <summary>
    /// The operations of the management service that the module calls.
    /// </summary>
    [ServiceContract(Namespace = ManagementNamespaces.Service, Name = "IQMS")]
    public interface IQMS
    {
        /// <summary>
        /// Gives a new key; every later call must carry it in the X-Service-Key header.
        /// </summary>
        [OperationContract]
        string GetTimeLimitedServiceKey();

        /// <summary>
        /// The services whose type is among the given flags.
        /// </summary>
        [OperationContract]
        ServiceInfo[] GetServices(ServiceTypes serviceTypes);

        /// <summary>
        /// The user documents of the given server.
        /// </summary>
        [OperationContract]
        DocumentNode[] GetUserDocuments(Guid qvsId);

        /// <summary>
        /// Creates or replaces a document task.
        /// </summary>
        [OperationContract]
        void SaveDocumentTask(DocumentTask task);

        /// <summary>
        /// Starts a task: its document is reloaded in the background.
        /// </summary>
        [OperationContract]
        void RunTask(Guid taskId);

        /// <summary>
        /// The status of a task.
        /// </summary>
        [OperationContract]
        TaskStatus GetTaskStatus(Guid taskId, TaskStatusScope scope);
    }

    /// <summary>
    /// The XML namespaces of the contract and its data objects.
    /// </summary>
    public static class ManagementNamespaces
    {
        /// <summary>
        /// The namespace of the service contract.
        /// </summary>
        public const string Service = "http://schemas.datacontract.org/2004/07/PIX.QMSAPI";

        /// <summary>
        /// The namespace of the data objects.
        /// </summary>
        public const string DataObjects = "http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects";
    }

    /// <summary>
    /// A service known to the management service.
    /// </summary>
    [DataContract(Name = "ServiceInfo", Namespace = ManagementNamespaces.DataObjects)]
    public class ServiceInfo
    {
        /// <summary>
        /// The service's ID.
        /// </summary>
        [DataMember]
        public Guid ID { get; set; }
    }

    /// <summary>
    /// A document of a server's document folder.
    /// </summary>
    [DataContract(Name = "DocumentNode", Namespace = ManagementNamespaces.DataObjects)]
    public class DocumentNode
    {
        /// <summary>
        /// The document's ID.
        /// </summary>
        [DataMember]
        public Guid ID { get; set; }

        /// <summary>
        /// The file name, such as Sales.qvw.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The folder below the document folder, empty for the top.
        /// </summary>
        [DataMember]
        public string RelativePath { get; set; }

        /// <summary>
        /// The kind of document.
        /// </summary>
        [DataMember]
        public DocumentType Type { get; set; }
    }

    /// <summary>
    /// A task that reloads a document.
    /// </summary>
    [DataContract(Name = "DocumentTask", Namespace = ManagementNamespaces.DataObjects)]
    public class DocumentTask
    {
        /// <summary>
        /// The document the task reloads.
        /// </summary>
        [DataMember]
        public DocumentNode Document { get; set; }

        /// <summary>
        /// Name, description and whether it may run.
        /// </summary>
        [DataMember]
        public TaskGeneral General { get; set; }

        /// <summary>
        /// The task's ID.
        /// </summary>
        [DataMember]
        public Guid ID { get; set; }

        /// <summary>
        /// The distribution service that runs the task.
        /// </summary>
        [DataMember]
        public Guid QDSID { get; set; }

        /// <summary>
        /// The parts of the task that are set.
        /// </summary>
        [DataMember]
        public DocumentTaskScope Scope { get; set; }

        /// <summary>
        /// The general settings of a task.
        /// </summary>
        [DataContract(Name = "DocumentTask.TaskGeneral", Namespace = ManagementNamespaces.DataObjects)]
        public class TaskGeneral
        {
            /// <summary>
            /// Whether the task may run.
            /// </summary>
            [DataMember]
            public bool Enabled { get; set; }

            /// <summary>
            /// The task's description.
            /// </summary>
            [DataMember]
            public string TaskDescription { get; set; }

            /// <summary>
            /// The task's name.
            /// </summary>
            [DataMember]
            public string TaskName { get; set; }
        }
    }

    /// <summary>
    /// The status of a task.
    /// </summary>
    [DataContract(Name = "TaskStatus", Namespace = ManagementNamespaces.DataObjects)]
    public class TaskStatus
    {
        /// <summary>
        /// The state of the task's last run.
        /// </summary>
        [DataMember]
        public TaskStatusGeneral General { get; set; }
    }

    /// <summary>
    /// The general part of a task's status.
    /// </summary>
    [DataContract(Name = "TaskStatus.TaskStatusGeneral", Namespace = ManagementNamespaces.DataObjects)]
    public class TaskStatusGeneral
    {
        /// <summary>
        /// The state of the run.
        /// </summary>
        [DataMember]
        public TaskStatusValue Status { get; set; }
    }

    /// <summary>
    /// The kinds of services.
    /// </summary>
    [Flags]
    [DataContract(Name = "ServiceTypes", Namespace = ManagementNamespaces.DataObjects)]
    public enum ServiceTypes
    {
        [EnumMember] None = 0,
        [EnumMember] QlikViewManagementService = 1,
        [EnumMember] QlikViewDistributionService = 2,
        [EnumMember] QlikViewServer = 4,
        [EnumMember] QlikViewDirectoryServiceConnector = 8,
        [EnumMember] QlikViewWebServer = 16,
        [EnumMember] RemoteQlikViewManagementService = 32,
        [EnumMember] LicenseService = 64,
        [EnumMember] All = 65535
    }

    /// <summary>
    /// The kinds of documents.
    /// </summary>
    [DataContract(Name = "DocumentType", Namespace = ManagementNamespaces.DataObjects)]
    public enum DocumentType
    {
        [EnumMember] User = 1,
        [EnumMember] Source = 2
    }

    /// <summary>
    /// The parts of a document task.
    /// </summary>
    [Flags]
    [DataContract(Name = "DocumentTaskScope", Namespace = ManagementNamespaces.DataObjects)]
    public enum DocumentTaskScope
    {
        [EnumMember] None = 0,
        [EnumMember] General = 1,
        [EnumMember] Reload = 2,
        [EnumMember] Reduce = 4,
        [EnumMember] Distribute = 8,
        [EnumMember] DocumentInfo = 16,
        [EnumMember] Triggering = 32,
        [EnumMember] Server = 64,
        [EnumMember] All = 65535
    }

    /// <summary>
    /// How much of a task's status to give.
    /// </summary>
    [Flags]
    [DataContract(Name = "TaskStatusScope", Namespace = ManagementNamespaces.DataObjects)]
    public enum TaskStatusScope
    {
        [EnumMember] None = 0,
        [EnumMember] General = 1,
        [EnumMember] Extended = 2,
        [EnumMember] All = 65535
    }

    /// <summary>
    /// The states of a task run.
    /// </summary>
    [DataContract(Name = "TaskStatusValue", Namespace = ManagementNamespaces.DataObjects)]
    public enum TaskStatusValue
    {
        [EnumMember] Waiting = 1,
        [EnumMember] Running = 2,
        [EnumMember] Aborting = 3,
        [EnumMember] Failed = 4,
        [EnumMember] Warning = 5,
        [EnumMember] Completed = 6,
        [EnumMember] Queued = 7,
        [EnumMember] Disabled = 8,
        [EnumMember] Unrunnable = 9
    }
}
