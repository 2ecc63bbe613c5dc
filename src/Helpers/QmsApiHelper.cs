/*
 * Reloads QlikView documents through the QMS web service. ReloadTaskAsync gets a time-limited
 * service key and lists the documents of the first QlikView server. For each document whose name
 * matches a filter, it saves and runs a new task on the first distribution service. Documents are
 * handled one after another, and each waits for its task to reach a final status. ServiceUrl must
 * be set before the call.
 */
using System;
using System.Linq;
using System.Threading;
using Org.BouncyCastle.Security;
using QmsApi;

namespace QopsModule.Helpers
{
    internal class QmsApiHelper
    {
        public QmsApiHelper(Logger logger)
        {
            Logger = logger;
        }

        public Logger Logger { get; set; }
        public string ServiceUrl { get; set; }

        public async System.Threading.Tasks.Task ReloadTaskAsync(string name)
        {
            var client = new QMSClient(QMSClient.EndpointConfiguration.BasicHttpBinding_IQMS, ServiceUrl);
            // The key is stored in a static property, so each call replaces the value held
            // process-wide.
            ServiceKeyClientMessageInspector.ServiceKey = await client.GetTimeLimitedServiceKeyAsync();
            await client.GetServicesAsync(ServiceTypes.All);
            var qlikViewServers = await client.GetServicesAsync(ServiceTypes.QlikViewServer);
            var nodes = await client.GetUserDocumentsAsync(qlikViewServers[0].ID);

            // Each semicolon-separated part becomes a filter. A document is kept when its name
            // matches any filter's Name as a case-insensitive wildcard pattern.
            var filters = QopsCmdlet.SplitBySemicolon(name).Select(x => QlikViewPrepareFilter.FromString(x));
            foreach (var doc in nodes.Where(x => filters.Any(f => x.Name.IsMatch(f.Name))))
            {
                var task = new DocumentTask();
                var taskId = Guid.NewGuid();
                var qlikViewDistributionServices = await client.GetServicesAsync(ServiceTypes.QlikViewDistributionService);
                var qdsid = qlikViewDistributionServices[0].ID;
                task.ID = taskId;
                task.QDSID = qdsid;
                task.Document = doc;
                task.General = new DocumentTask.TaskGeneral();
                task.General.Enabled = true;
                task.General.TaskName = "Task1";
                task.General.TaskDescription = "Creating a task via QMS API";
                task.Scope = DocumentTaskScope.General;
                await client.SaveDocumentTaskAsync(task);

                await client.RunTaskAsync(taskId);
                TaskStatusValue? status = null;
                // Polls once a second with no time limit, blocking the thread on each status
                // request. Completed, Warning, Unrunnable, Disabled and Failed end the wait, and
                // the last status read is logged.
                SpinWait.SpinUntil(() =>
                {
                    Thread.Sleep(1000);
                    Logger.LogInformation("Checking the task...");
                    var taskStatus = client.GetTaskStatusAsync(taskId, TaskStatusScope.All).Result;
                    status = taskStatus?.General.Status;
                    return taskStatus != null && (
                        taskStatus.General.Status == TaskStatusValue.Completed
                        || taskStatus.General.Status == TaskStatusValue.Warning
                        || taskStatus.General.Status == TaskStatusValue.Unrunnable
                        || taskStatus.General.Status == TaskStatusValue.Disabled
                        || taskStatus.General.Status == TaskStatusValue.Failed
                        );
                });
                Logger.LogInformation($"{doc.Name}: {status}");
            }
        }
    }
}
