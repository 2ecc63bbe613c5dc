// Stands in for the desktop product's management service: service keys, services, the user documents of the data folder and their reload tasks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SoapCore;

namespace StandIn.Server
{
    /// <summary>
    /// The management service on /QMS/Service (SOAP 1.1). Documents are the .qvw files below
    /// &lt;data&gt;/userdocuments; the services and tasks are kept in &lt;data&gt;/qms.json. A task run
    /// reloads its document: the file's write time becomes the reload time.
    /// </summary>
    public sealed class ManagementService : IQMS
    {
        /// <summary>
        /// The header that carries the service key.
        /// </summary>
        public const string KeyHeader = "X-Service-Key";

        private static readonly TimeSpan KeyLifetime = TimeSpan.FromMinutes(60);
        /// <summary>
        /// Each enabled run takes this fixed time whatever the document is, whereas a real reload
        /// lasts as long as its script and data take.
        /// </summary>
        private static readonly TimeSpan ReloadDuration = TimeSpan.FromMilliseconds(1500);
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly object _sync = new object();
        private readonly Dictionary<string, DateTime> _keys = new Dictionary<string, DateTime>();
        private readonly IHttpContextAccessor _http;
        private readonly string _stateFile;
        private readonly State _state;

        /// <summary>
        /// The document folder, below the data folder.
        /// </summary>
        public string DocumentFolder { get; }

        /// <summary>
        /// A service on the given data folder; the server and distribution service are made on first use.
        /// </summary>
        public ManagementService(string dataFolder, IHttpContextAccessor http)
        {
            _http = http;
            DocumentFolder = Path.Combine(dataFolder, "userdocuments");
            _stateFile = Path.Combine(dataFolder, "qms.json");
            Directory.CreateDirectory(DocumentFolder);
            _state = File.Exists(_stateFile) ? JsonSerializer.Deserialize<State>(File.ReadAllText(_stateFile), JsonOptions) : new State();
            if (_state.Services.Count == 0)
            {
                // The stub makes up one server and one distribution service with random IDs and
                // keeps them in qms.json, instead of reporting the services an installation has
                // registered.
                _state.Services.Add(new ServiceRecord { ID = Guid.NewGuid(), Name = "Server@localhost", Type = ServiceTypes.QlikViewServer });
                _state.Services.Add(new ServiceRecord { ID = Guid.NewGuid(), Name = "DistributionService@localhost", Type = ServiceTypes.QlikViewDistributionService });
                Save();
            }
        }

        /// <summary>
        /// Registers the service and what SoapCore needs.
        /// </summary>
        public static void AddServices(IServiceCollection services, string dataFolder)
        {
            services.AddSoapCore();
            services.AddHttpContextAccessor();
            services.AddSingleton(provider => new ManagementService(dataFolder, provider.GetRequiredService<IHttpContextAccessor>()));
            services.AddSingleton<IQMS>(provider => provider.GetRequiredService<ManagementService>());
        }

        /// <summary>
        /// Serves the endpoint on requests that came in on the given port. Call before UseRouting.
        /// </summary>
        public static void Use(WebApplication app, int port)
        {
            app.UseWhen(context => context.Connection.LocalPort == port,
                branch => branch.UseSoapEndpoint<IQMS>("/QMS/Service", new SoapEncoderOptions(), SoapSerializer.DataContractSerializer));
        }

        /// <inheritdoc/>
        public string GetTimeLimitedServiceKey()
        {
            string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            lock (_sync)
            {
                _keys[key] = DateTime.UtcNow + KeyLifetime;
            }

            return key;
        }

        /// <inheritdoc/>
        public ServiceInfo[] GetServices(ServiceTypes serviceTypes)
        {
            CheckKey();
            lock (_sync)
            {
                return _state.Services.Where(x => (x.Type & serviceTypes) != 0).Select(x => new ServiceInfo { ID = x.ID }).ToArray();
            }
        }

        /// <inheritdoc/>
        public DocumentNode[] GetUserDocuments(Guid qvsId)
        {
            CheckKey();
            FindService(qvsId, ServiceTypes.QlikViewServer);
            return Directory.GetFiles(DocumentFolder, "*.qvw", SearchOption.AllDirectories)
                .OrderBy(x => x, StringComparer.Ordinal)
                .Select(x => Node(Path.GetRelativePath(DocumentFolder, x)))
                .ToArray();
        }

        /// <inheritdoc/>
        public void SaveDocumentTask(DocumentTask task)
        {
            CheckKey();
            if (task == null || task.ID == Guid.Empty || task.Document == null)
            {
                throw new FaultException("A task needs an ID and a document.");
            }

            FindService(task.QDSID, ServiceTypes.QlikViewDistributionService);
            string document = Path.Combine(task.Document.RelativePath ?? "", task.Document.Name ?? "");
            if (!File.Exists(Path.Combine(DocumentFolder, document)) || Node(document).ID != task.Document.ID)
            {
                throw new FaultException($"Document not found: {document}");
            }

            lock (_sync)
            {
                _state.Tasks.RemoveAll(x => x.ID == task.ID);
                _state.Tasks.Add(new TaskRecord
                {
                    ID = task.ID,
                    Name = task.General?.TaskName,
                    Enabled = task.General?.Enabled ?? false,
                    Document = document,
                    Status = TaskStatusValue.Waiting
                });
                Save();
            }
        }

        /// <inheritdoc/>
        public void RunTask(Guid taskId)
        {
            CheckKey();
            lock (_sync)
            {
                TaskRecord task = FindTask(taskId);
                if (task.Status == TaskStatusValue.Running)
                {
                    throw new FaultException($"Task {taskId} is running already.");
                }

                task.Started = DateTime.UtcNow;
                task.Finished = null;
                task.Status = task.Enabled ? TaskStatusValue.Running : TaskStatusValue.Disabled;
                Save();
                if (task.Enabled)
                {
                    // The run only waits and then touches the file's write time. No load script is
                    // executed and nothing is distributed, unlike a reload by the real
                    // distribution service.
                    System.Threading.Tasks.Task.Delay(ReloadDuration).ContinueWith(_ => Reload(task));
                }
            }
        }

        /// <inheritdoc/>
        public TaskStatus GetTaskStatus(Guid taskId, TaskStatusScope scope)
        {
            CheckKey();
            lock (_sync)
            {
                return new TaskStatus { General = new TaskStatusGeneral { Status = FindTask(taskId).Status } };
            }
        }

        private void Reload(TaskRecord task)
        {
            lock (_sync)
            {
                string path = Path.Combine(DocumentFolder, task.Document);
                DateTime now = DateTime.UtcNow;
                if (File.Exists(path))
                {
                    File.SetLastWriteTimeUtc(path, now);
                    task.Status = TaskStatusValue.Completed;
                }
                else
                {
                    task.Status = TaskStatusValue.Failed;
                }

                task.Finished = now;
                Save();
            }
        }

        /// <summary>
        /// Only the key header is checked here. The real management service also requires a
        /// Windows-authenticated caller who belongs to its management API group.
        /// </summary>
        private void CheckKey()
        {
            string key = _http.HttpContext?.Request.Headers[KeyHeader].ToString();
            lock (_sync)
            {
                if (string.IsNullOrEmpty(key) || !_keys.TryGetValue(key, out DateTime expires) || expires < DateTime.UtcNow)
                {
                    throw new FaultException("The service key is missing or has expired.");
                }
            }
        }

        private ServiceRecord FindService(Guid id, ServiceTypes type)
        {
            lock (_sync)
            {
                return _state.Services.FirstOrDefault(x => x.ID == id && x.Type == type)
                    ?? throw new FaultException($"No {type} with ID {id}.");
            }
        }

        private TaskRecord FindTask(Guid id)
        {
            return _state.Tasks.FirstOrDefault(x => x.ID == id) ?? throw new FaultException($"Task not found: {id}");
        }

        /// <summary>
        /// The node of a document given by its path below the document folder; its ID follows from the path.
        /// </summary>
        private static DocumentNode Node(string relativePath)
        {
            string normal = relativePath.Replace('\\', '/');
            return new DocumentNode
            {
                ID = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(normal.ToLowerInvariant()))),
                Name = Path.GetFileName(normal),
                RelativePath = Path.GetDirectoryName(normal) ?? "",
                Type = DocumentType.User
            };
        }

        private void Save()
        {
            File.WriteAllText(_stateFile, JsonSerializer.Serialize(_state, JsonOptions));
        }

        private sealed class State
        {
            public List<ServiceRecord> Services { get; set; } = new List<ServiceRecord>();

            public List<TaskRecord> Tasks { get; set; } = new List<TaskRecord>();
        }

        private sealed class ServiceRecord
        {
            public Guid ID { get; set; }

            public string Name { get; set; }

            public ServiceTypes Type { get; set; }
        }

        private sealed class TaskRecord
        {
            public Guid ID { get; set; }

            public string Name { get; set; }

            public bool Enabled { get; set; }

            public string Document { get; set; }

            public TaskStatusValue Status { get; set; }

            public DateTime? Started { get; set; }

            public DateTime? Finished { get; set; }
        }
    }
}
