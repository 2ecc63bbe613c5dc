// Sends the management service's key with every request: ServiceKeyClientMessageInspector puts
// the static ServiceKey in the HTTP header X-Service-Key, and ServiceKeyEndpointBehavior attaches
// the inspector to a client (QMSClient does it in its constructor).
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace QmsApi
{
    /// <summary>
    /// Adds the service key as an HTTP header to every request a client sends.
    /// </summary>
    public class ServiceKeyClientMessageInspector : IClientMessageInspector
    {
        /// <summary>
        /// The name of the HTTP header that carries the key.
        /// </summary>
        public const string HeaderName = "X-Service-Key";

        /// <summary>
        /// The key sent with every request; none is sent while it is null.
        /// </summary>
        public static string ServiceKey { get; set; }

        /// <summary>
        /// Puts the key in the request's HTTP headers.
        /// </summary>
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            if (ServiceKey == null)
            {
                return null;
            }
            HttpRequestMessageProperty httpRequest;
            if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out var property))
            {
                httpRequest = (HttpRequestMessageProperty)property;
            }
            else
            {
                httpRequest = new HttpRequestMessageProperty();
                request.Properties.Add(HttpRequestMessageProperty.Name, httpRequest);
            }
            httpRequest.Headers[HeaderName] = ServiceKey;
            return null;
        }

        /// <summary>
        /// Does nothing with the reply.
        /// </summary>
        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }
    }

    /// <summary>
    /// Attaches a ServiceKeyClientMessageInspector to a client endpoint.
    /// </summary>
    public class ServiceKeyEndpointBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Adds the inspector to the client runtime.
        /// </summary>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.ClientMessageInspectors.Add(new ServiceKeyClientMessageInspector());
        }

        /// <summary>
        /// Nothing to add to the binding.
        /// </summary>
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// Not used on a client.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        /// <summary>
        /// Nothing to check.
        /// </summary>
        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
