/*
 * Defines PowerShell cmdlets that change the stored QOps configuration or act on Qlik apps. The
 * two Add cmdlets take a filter held by QopsGetApps or QopsShowExtensions and hand it, through the
 * shared QopsSaveFilterBase, to either the app filter or the extensions filter in the config. The
 * result therefore depends on what those classes hold when the Add cmdlet runs. ClearFilters
 * resets the app filter to "*". LeaseLicense replaces the stored license with one leased from Qlik
 * Sense. SetAppOwner assigns one owner to every app that the given filter matches.
 */
using Qlik.Engine;
using Qlik.Engine.Communication;
using QmsApi;
using QopsModule.Helpers;
using System;
using System.ComponentModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace QopsModule.Cmdlets
{
    public class QopsModuleCommands
    {
        #region AppFilter
        [Cmdlet("QOps", "AddApps")]
        [OutputType(typeof(object))]
        public class QopsAddApps : QopsModule.QopsModuleCommands.QopsSaveFilterBase
        {
            /// <summary>
            /// The value is read from the QopsGetApps class itself, not from this instance, so it
            /// reflects whatever that class currently holds.
            /// </summary>
            protected override string SavedFilter => QopsModule.QopsModuleCommands.QopsGetApps.SavedApps;

            protected override string ConfigFilter
            {
                get => Config.Filter;
                set => Config.Filter = value;
            }

            /// <summary>
            /// The hook only ever turns SkipExtensions on. With a SavedAppsCount of 2 or more it is
            /// set to true, while a count of 1 leaves the stored setting exactly as it was.
            /// </summary>
            protected override void BeforeSave()
            {
                if (QopsModule.QopsModuleCommands.QopsGetApps.SavedAppsCount >= 2)
                {
                    Logger.LogInformation("Found more than one app. SkipExtensions setting is set to true");
                    Config.SkipExtensions = true;
                }
            }
        }
        #endregion
        #region ExtensionFilter
        [Cmdlet("QOps", "AddExtensions")]
        [OutputType(typeof(object))]
        public class QopsAddExtensions : QopsModule.QopsModuleCommands.QopsSaveFilterBase
        {
            /// <summary>
            /// As with AddApps, the filter comes from a class-level member of QopsShowExtensions,
            /// and it is written to ExtensionsFilter rather than Filter.
            /// </summary>
            protected override string SavedFilter => QopsModule.QopsModuleCommands.QopsShowExtensions.SavedFilter;

            protected override string ConfigFilter
            {
                get => Config.ExtensionsFilter;
                set => Config.ExtensionsFilter = value;
            }
        }
        #endregion

        #region ClearFilters
        [Cmdlet("QOps", "ClearFilters")]
        [OutputType(typeof(object))]
        public class QopsClearFilters : QopsCmdlet
        {
            /// <summary>
            /// The base end-of-processing step is replaced with one that does nothing.
            /// </summary>
            protected override void EndProcessing()
            {
                
            }
            protected override void ProcessRecord()
            {
                try
                {
                    // A null config ends the cmdlet silently, without an error record.
                    var config = Configurator.GetConfigOrConfigure(false, false);
                    if (config == null)
                    {
                        return;
                    }

                    // The license check runs before anything is changed. An empty string is passed
                    // when no key is stored, and any exception is handled by the catch below.
                    LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");

                    // Only the app filter is reset; ExtensionsFilter keeps its current value.
                    config.Filter = "*";

                    Configurator.SaveLocalConfig(config, false);

                }
                catch (Exception e)
                {
                    // The full exception is logged at debug level and only its message at error
                    // level. Nothing is rethrown, so the cmdlet ends normally.
                    Logger.LogDebug(e);
                    Logger.LogError(e.Message);
                }
            }
        }
        #endregion
        #region leaselic
        [Cmdlet("QOps", "LeaseLicense")]
        [OutputType(typeof(object))]
        public class QopsLeaseLicense : QopsCmdlet
        {
            protected override void BeginProcessing()
            {
                base.BeginProcessing();
            }

            protected override void
            ProcessRecord() 
            {
                try
                {
                    var config = Configurator.GetConfigOrConfigure(false,false);
                    if (config == null)
                    {
                        return;
                    }

                    // Leasing needs both QlikSense mode and QopsProxyViaAzureAD authentication.
                    // Either mismatch logs a note and stops.
                    if(config.Mode!=QopsMode.QlikSense)
                    {
                        Logger.LogInformation("License leasing available only in QlikSense mode");
                        return;
                    }
                    if (config.QlikSenseAuthMode != QlikSenseAuthMode.QopsProxyViaAzureAD)
                    {
                        Logger.LogInformation("License leasing available only in QopsProxy authentication mode");
                        return;
                    }

                    // The cast gives access to LeaseLicense, which the generic actions object from
                    // the factory does not expose here.
                    var qlikSenseActions = QlikActionsFactory.Create(config.Mode, config, this, Logger) as QlikSenseActions;
                    // The current license is deactivated first. Any failure, such as having no
                    // license to deactivate, is only logged at debug level, so leasing still goes
                    // ahead.
                    try
                    {
                        LicenseHelper.Key = Configurator.GetLicense();
                        LicenseHelper.Deactivate();
                    }
                    catch (Exception e)
                    {
                        Logger.LogDebug(e.ToString());
                        //pass
                    }
                    // The leased license is stored but not activated; activation is left as a
                    // separate step.
                    try { 
                        var license = qlikSenseActions.LeaseLicense(); 
                        Configurator.SetLicense(license);
                        Logger.LogInformation("License leased. Now you can activate it");
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                        return;
                    }


                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }
        #endregion
        #region set_app_owner
        [Cmdlet("QOps", "SetAppOwner")]
        [OutputType(typeof(object))]
        public class QopsSetAppOwner : FilteredQopsCmdlet
        {
            [Parameter]
            public string Owner { get; set; }

            protected override void ProcessRecord()
            {
                var config = Configurator.GetConfigOrConfigure(false, false);
                if (config == null)
                {
                    return;
                }
                var actions=QlikActionsFactory.Create(config.Mode,config,this, Logger);
                var filters = SplitBySemicolon(Filter);
                var apps = actions.ShowApps(RootDir, filters).Cast<SenseAppInfo>().ToList();
                foreach (var app in apps)
                {
                    // Owners are set one app at a time. Nothing inside the loop catches
                    // exceptions, so an exception here stops the loop, and the apps after it keep
                    // their current owner.
                    actions.SetAppOwner(app.Id, Owner);
                }
            }
        }
        #endregion
    }
}
