/*
 * Maps the selected mode to the QlikView, Qlik Sense or SaaS actions object, handing each the same
 * cmdlet, config and logger; any other mode value throws NotSupportedException.
 */
using System;
using QopsModule.Helpers;

namespace QopsModule
{
    public static class QlikActionsFactory
    {
        public static IQopsActions Create(QopsMode mode, QopsConfig config, QopsCmdlet cmdlet, Logger logger)
        {
            switch (mode)
            {
                case QopsMode.QlikView:
                    return new QlikViewActions(cmdlet, config, logger);
                case QopsMode.QlikSense:
                    return new QlikSenseActions(cmdlet, config, logger);
                case QopsMode.QlikSaaS:
                    return new QlikSaasActions(cmdlet, config, logger);
                default:
                    throw new NotSupportedException("Mode not supported");
            }
        }
    }
}
