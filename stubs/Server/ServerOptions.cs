// Stands in for the analytics server: the command-line options.
using System;

namespace StandIn.Server
{
    /// <summary>
    /// Command-line options: --data &lt;folder&gt; (required), --engine-port &lt;port&gt; (4747),
    /// --repository-port &lt;port&gt; (4242), --proxy-port &lt;port&gt; (4243) and
    /// --client-password &lt;password&gt; (the password of the client certificate it writes).
    /// </summary>
    public sealed class ServerOptions
    {
        /// <summary>
        /// The folder that keeps all state.
        /// </summary>
        public string DataFolder { get; private set; }

        /// <summary>
        /// The https port of the engine documents.
        /// </summary>
        public int EnginePort { get; private set; } = 4747;

        /// <summary>
        /// The https port of the repository service.
        /// </summary>
        public int RepositoryPort { get; private set; } = 4242;

        /// <summary>
        /// The https port of the proxy session API.
        /// </summary>
        public int ProxyPort { get; private set; } = 4243;

        /// <summary>
        /// The password of the client certificate (client.pfx in the data folder).
        /// </summary>
        public string ClientPassword { get; private set; } = "";

        /// <summary>
        /// Reads the options; unknown options and a missing data folder fail.
        /// </summary>
        public static ServerOptions Parse(string[] args)
        {
            var options = new ServerOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"{args[i]} needs a value");
                switch (args[i])
                {
                    case "--data":
                        options.DataFolder = value;
                        break;
                    case "--engine-port":
                        options.EnginePort = int.Parse(value);
                        break;
                    case "--repository-port":
                        options.RepositoryPort = int.Parse(value);
                        break;
                    case "--proxy-port":
                        options.ProxyPort = int.Parse(value);
                        break;
                    case "--client-password":
                        options.ClientPassword = value;
                        break;
                    default:
                        throw new ArgumentException($"Unknown option {args[i]}");
                }

                i++;
            }

            if (string.IsNullOrEmpty(options.DataFolder))
            {
                throw new ArgumentException("--data <folder> is required");
            }

            return options;
        }
    }
}
