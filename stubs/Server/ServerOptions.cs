// Stands in for the analytics server: the command-line options.
using System;

namespace StandIn.Server
{
    /// <summary>
    /// Command-line options: --data &lt;folder&gt; (required), --engine-port &lt;port&gt; (4747) and
    /// --management-port &lt;port&gt; (4799).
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
        /// The http port of the management service.
        /// </summary>
        public int ManagementPort { get; private set; } = 4799;

        /// <summary>
        /// The http port of the update source; 0 (the default) leaves it off.
        /// </summary>
        public int UpdatePort { get; private set; }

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
                    case "--management-port":
                        options.ManagementPort = int.Parse(value);
                        break;
                    case "--update-port":
                        options.UpdatePort = int.Parse(value);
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
