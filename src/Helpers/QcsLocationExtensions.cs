/*
 * Both calls return exactly what the given QlikSaasHelper returns for the same request, so callers
 * can use extension-method syntax on an engine location.
 */
using System.Collections.Generic;
using Qlik.Engine;

namespace QopsModule.Helpers
{
    public static class QcsLocationExtensions
    { 
        public static IEnumerable<IAppIdentifier> GetAppIdentifiers(this Qlik.Engine.IQcsLocation location, QlikSaasHelper qlikSaasHelper)
        {
            return qlikSaasHelper.GetAppIdentifiers();
        }
        
        public static bool HasAppWithId(this Qlik.Engine.IQcsLocation location, QlikSaasHelper qlikSaasHelper, string appId)
        {
            return qlikSaasHelper.HasAppWithId(appId);
        }
    }
}
