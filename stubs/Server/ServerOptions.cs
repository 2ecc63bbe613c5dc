// Stands in for the analytics server: the command-line options.
using System;
using System.Collections.Generic;

namespace StandIn.Server
{
    /// <summary>
    /// Command-line options: --data &lt;folder&gt; (required), --engine-port &lt;port&gt; (4747),
    /// --repository-port &lt;port&gt; (4242), --proxy-port &lt;port&gt; (4243), --client-password
    /// &lt;password&gt; (the password of the client certificate it writes), --management-port
    /// &lt;port&gt; (4799) and the options of the update source, the cloud tenant, the JWT
    /// virtual proxy and the sign-in proxy and service.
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
        /// The https port of the cloud tenant (--tenant-port); 0 serves no tenant.
        /// </summary>
        public int TenantPort { get; private set; }

        /// <summary>
        /// The tenant's API keys, each "key=e-mail" naming its user (--api-key, repeatable).
        /// </summary>
        public List<string> ApiKeys { get; } = new List<string>();

        /// <summary>
        /// Further tenant users by e-mail (--tenant-user, repeatable).
        /// </summary>
        public List<string> TenantUsers { get; } = new List<string>();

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
        /// The https port of the virtual proxy with the JWT login (--jwt-port); 0 serves none.
        /// The module reaches it on 443.
        /// </summary>
        public int JwtPort { get; private set; }

        /// <summary>
        /// The virtual proxy's prefix (--jwt-prefix, "jwt").
        /// </summary>
        public string JwtPrefix { get; private set; } = "jwt";

        /// <summary>
        /// The JWT the virtual proxy accepts (--jwt-token).
        /// </summary>
        public string JwtToken { get; private set; }

        /// <summary>
        /// The user the JWT names, DIRECTORY\user (--jwt-user).
        /// </summary>
        public string JwtUser { get; private set; }

        /// <summary>
        /// The https port of the sign-in proxy (--signin-proxy-port); 0 serves none.
        /// </summary>
        public int SignInProxyPort { get; private set; }

        /// <summary>
        /// The http port of the sign-in service (--signin-port); 0 serves none. The module reaches
        /// it on 80.
        /// </summary>
        public int SignInPort { get; private set; }

        /// <summary>
        /// The user who signs in at the sign-in service, DIRECTORY\user (--signin-user).
        /// </summary>
        public string SignInUser { get; private set; }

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
                    case "--tenant-port":
                        options.TenantPort = int.Parse(value);
                        break;
                    case "--api-key":
                        options.ApiKeys.Add(value);
                        break;
                    case "--tenant-user":
                        options.TenantUsers.Add(value);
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
                    case "--jwt-port":
                        options.JwtPort = int.Parse(value);
                        break;
                    case "--jwt-prefix":
                        options.JwtPrefix = value;
                        break;
                    case "--jwt-token":
                        options.JwtToken = value;
                        break;
                    case "--jwt-user":
                        options.JwtUser = value;
                        break;
                    case "--signin-proxy-port":
                        options.SignInProxyPort = int.Parse(value);
                        break;
                    case "--signin-port":
                        options.SignInPort = int.Parse(value);
                        break;
                    case "--signin-user":
                        options.SignInUser = value;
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

            if (options.JwtPort != 0 && (string.IsNullOrEmpty(options.JwtToken) || !(options.JwtUser ?? "").Contains('\\')))
            {
                throw new ArgumentException("--jwt-port needs --jwt-token <token> and --jwt-user DIRECTORY\\user");
            }

            if (options.SignInPort != 0 && !(options.SignInUser ?? "").Contains('\\'))
            {
                throw new ArgumentException("--signin-port needs --signin-user DIRECTORY\\user");
            }

            return options;
        }
    }
}
