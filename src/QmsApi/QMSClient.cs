// The management service's SOAP client: the service contract IQMS (only the operations that
// Helpers/QmsApiHelper.cs and QOps-StartQmcRunner call) and QMSClient, a WCF client over
// BasicHttpBinding. Every request carries the service key through
// ServiceKeyClientMessageInspector.
using System;
using System.ServiceModel;

namespace QmsApi
{
    /// <summary>
    /// The management service's contract (the operations the module calls).
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/PIX.QMSAPI", ConfigurationName="QmsApi.IQMS")]
    public interface IQMS
    {
        /// <summary>
        /// Gets a service key that is valid for a limited time; later requests send it.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/GetTimeLimitedServiceKey", ReplyAction="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/GetTimeLimitedServiceKeyResponse")]
        System.Threading.Tasks.Task<string> GetTimeLimitedServiceKeyAsync();

        /// <summary>
        /// Gets the services of the given types.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/GetServices", ReplyAction="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/GetServicesResponse")]
        System.Threading.Tasks.Task<ServiceInfo[]> GetServicesAsync(ServiceTypes serviceTypes);

        /// <summary>
        /// Gets the user documents of a server.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/GetUserDocuments", ReplyAction="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/GetUserDocumentsResponse")]
        System.Threading.Tasks.Task<DocumentNode[]> GetUserDocumentsAsync(System.Guid qvsId);

        /// <summary>
        /// Creates or updates a document task.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/SaveDocumentTask", ReplyAction="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/SaveDocumentTaskResponse")]
        System.Threading.Tasks.Task SaveDocumentTaskAsync(DocumentTask task);

        /// <summary>
        /// Starts a task.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/RunTask", ReplyAction="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/RunTaskResponse")]
        System.Threading.Tasks.Task RunTaskAsync(System.Guid taskId);

        /// <summary>
        /// Gets the status of a task.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/GetTaskStatus", ReplyAction="http://schemas.datacontract.org/2004/07/PIX.QMSAPI/IQMS/GetTaskStatusResponse")]
        System.Threading.Tasks.Task<TaskStatus> GetTaskStatusAsync(System.Guid taskId, TaskStatusScope scope);
    }

    /// <summary>
    /// The channel of an IQMS client.
    /// </summary>
    public interface IQMSChannel : IQMS, System.ServiceModel.IClientChannel
    {
    }

    /// <summary>
    /// A WCF client of the management service.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class QMSClient : System.ServiceModel.ClientBase<IQMS>, IQMS
    {
        /// <summary>
        /// Makes a client for the given endpoint configuration and service URL; every request
        /// it sends carries ServiceKeyClientMessageInspector.ServiceKey.
        /// </summary>
        public QMSClient(EndpointConfiguration endpointConfiguration, string remoteAddress) :
                base(QMSClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress))
        {
            this.Endpoint.Name = endpointConfiguration.ToString();
            this.Endpoint.EndpointBehaviors.Add(new ServiceKeyEndpointBehavior());
        }

        /// <summary>
        /// Gets a service key that is valid for a limited time.
        /// </summary>
        public System.Threading.Tasks.Task<string> GetTimeLimitedServiceKeyAsync()
        {
            return base.Channel.GetTimeLimitedServiceKeyAsync();
        }

        /// <summary>
        /// Gets the services of the given types.
        /// </summary>
        public System.Threading.Tasks.Task<ServiceInfo[]> GetServicesAsync(ServiceTypes serviceTypes)
        {
            return base.Channel.GetServicesAsync(serviceTypes);
        }

        /// <summary>
        /// Gets the user documents of a server.
        /// </summary>
        public System.Threading.Tasks.Task<DocumentNode[]> GetUserDocumentsAsync(System.Guid qvsId)
        {
            return base.Channel.GetUserDocumentsAsync(qvsId);
        }

        /// <summary>
        /// Creates or updates a document task.
        /// </summary>
        public System.Threading.Tasks.Task SaveDocumentTaskAsync(DocumentTask task)
        {
            return base.Channel.SaveDocumentTaskAsync(task);
        }

        /// <summary>
        /// Starts a task.
        /// </summary>
        public System.Threading.Tasks.Task RunTaskAsync(System.Guid taskId)
        {
            return base.Channel.RunTaskAsync(taskId);
        }

        /// <summary>
        /// Gets the status of a task.
        /// </summary>
        public System.Threading.Tasks.Task<TaskStatus> GetTaskStatusAsync(System.Guid taskId, TaskStatusScope scope)
        {
            return base.Channel.GetTaskStatusAsync(taskId, scope);
        }

        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration)
        {
            if ((endpointConfiguration == EndpointConfiguration.BasicHttpBinding_IQMS))
            {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = int.MaxValue;
                result.AllowCookies = true;
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }

        /// <summary>
        /// The endpoint configurations the client knows.
        /// </summary>
        public enum EndpointConfiguration
        {

            /// <summary>
            /// SOAP 1.1 over HTTP.
            /// </summary>
            BasicHttpBinding_IQMS,
        }
    }
}
