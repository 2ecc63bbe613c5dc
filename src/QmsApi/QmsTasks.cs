// Data contracts of the management service: ServiceInfo, TaskStatus (with TaskStatusGeneral) and
// DocumentTask (with TaskGeneral), as used by Helpers/QmsApiHelper.cs and QOps-StartQmcRunner
// (QopsModuleCommands.cs); they carry only the members used.
using System;
using System.Runtime.Serialization;

namespace QmsApi
{
    /// <summary>
    /// A service registered with the management service (a server, a distribution service, ...).
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServiceInfo", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public class ServiceInfo
    {

        private System.Guid IDField;

        /// <summary>
        /// The service's ID.
        /// </summary>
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
    }

    /// <summary>
    /// The status of a task, as returned by GetTaskStatus.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskStatus", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public class TaskStatus
    {

        private TaskStatusGeneral GeneralField;

        /// <summary>
        /// The general part of the status (the state of the last run).
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public TaskStatusGeneral General
        {
            get
            {
                return this.GeneralField;
            }
            set
            {
                this.GeneralField = value;
            }
        }
    }

    /// <summary>
    /// The general part of a task's status.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="TaskStatus.TaskStatusGeneral", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public class TaskStatusGeneral
    {

        private TaskStatusValue StatusField;

        /// <summary>
        /// The state of the task run.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public TaskStatusValue Status
        {
            get
            {
                return this.StatusField;
            }
            set
            {
                this.StatusField = value;
            }
        }
    }

    /// <summary>
    /// A task that reloads a document, as saved by SaveDocumentTask.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="DocumentTask", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
    public class DocumentTask
    {

        private DocumentNode DocumentField;

        private TaskGeneral GeneralField;

        private System.Guid IDField;

        private System.Guid QDSIDField;

        private DocumentTaskScope ScopeField;

        /// <summary>
        /// The document the task runs on.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public DocumentNode Document
        {
            get
            {
                return this.DocumentField;
            }
            set
            {
                this.DocumentField = value;
            }
        }

        /// <summary>
        /// The task's general settings (name, description, enabled).
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public TaskGeneral General
        {
            get
            {
                return this.GeneralField;
            }
            set
            {
                this.GeneralField = value;
            }
        }

        /// <summary>
        /// The task's ID.
        /// </summary>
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

        /// <summary>
        /// The ID of the distribution service that runs the task.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid QDSID
        {
            get
            {
                return this.QDSIDField;
            }
            set
            {
                this.QDSIDField = value;
            }
        }

        /// <summary>
        /// Which parts of the task are set.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public DocumentTaskScope Scope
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

        /// <summary>
        /// The general settings of a document task.
        /// </summary>
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.Runtime.Serialization.DataContractAttribute(Name="DocumentTask.TaskGeneral", Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI.DataObjects")]
        public class TaskGeneral
        {

            private bool EnabledField;

            private string TaskDescriptionField;

            private string TaskNameField;

            /// <summary>
            /// Whether the task may run.
            /// </summary>
            [System.Runtime.Serialization.DataMemberAttribute()]
            public bool Enabled
            {
                get
                {
                    return this.EnabledField;
                }
                set
                {
                    this.EnabledField = value;
                }
            }

            /// <summary>
            /// The task's description.
            /// </summary>
            [System.Runtime.Serialization.DataMemberAttribute()]
            public string TaskDescription
            {
                get
                {
                    return this.TaskDescriptionField;
                }
                set
                {
                    this.TaskDescriptionField = value;
                }
            }

            /// <summary>
            /// The task's name.
            /// </summary>
            [System.Runtime.Serialization.DataMemberAttribute()]
            public string TaskName
            {
                get
                {
                    return this.TaskNameField;
                }
                set
                {
                    this.TaskNameField = value;
                }
            }
        }
    }
}
