// Helpers for the management-service client that QOps-StartQmcRunner uses: GetClient builds a
// QMSClient for a service URL, SetServiceKey sets the key that its requests carry.
using System;
using QmsApi;

namespace QMS
{
    /// <summary>
    /// Builds management-service clients and sets their service key.
    /// </summary>
    public static class QMSHelper
    {
        /// <summary>
        /// Makes a client for the service at the given URL (for example
        /// http://localhost:4799/QMS/Service).
        /// </summary>
        public static QMSClient GetClient(string host)
        {
            return new QMSClient(QMSClient.EndpointConfiguration.BasicHttpBinding_IQMS, host);
        }

        /// <summary>
        /// Sets the service key sent with the client's requests from now on.
        /// </summary>
        public static void SetServiceKey(this QMSClient client, string key)
        {
            ServiceKeyClientMessageInspector.ServiceKey = key;
        }
    }
}
