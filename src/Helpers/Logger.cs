/*
 * Writes timestamped messages to the console and to a per-instance log file in a Qops folder under
 * the user's local application data. The file name combines the logger name, the start time and a
 * GUID, which keeps concurrent runs apart. Every path formats a message once and appends that line
 * to the file. Console output depends on a flag, or on the verbose setting for debug messages.
 * Errors are also posted as a JSON report to a remote endpoint. DailyCleaner deletes old log files
 * at most once a day. It keeps the last cleaning time as a file-time number: in a user environment
 * variable on Windows and in a config file elsewhere.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Net.Http;
using QopsModule;

namespace QopsModule.Helpers;

public class Logger
{
    /// <summary>
    /// Creating the folder here lets WriteToFile append without checking. The file name follows
    /// name-yyyyMMddHHmmss-guid.log in local time.
    /// </summary>
    public Logger(string name, bool verbose)
    {
        Console.OutputEncoding = Encoding.UTF8;
        LogStorage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Qops");
        if (!Directory.Exists(LogStorage))
        {
            Directory.CreateDirectory(LogStorage);
        }

        LogName = $"{name}-{DateTime.Now:yyyyMMddHHmmss}-{Guid.NewGuid().ToString()}.log";
        LogPath = Path.Combine(LogStorage, LogName);
        Name = name;
        _verbose = verbose;
    }

    private const string LastCleaningEnvVariable = "QopsLastLogsCleaning";
    private readonly bool _verbose;

    /// <summary>
    /// Cleans only when at least one full day has passed since the stored time. A missing or
    /// unparsable value falls back to a date far in the past, so the first run always cleans.
    /// Errors while reading are logged and skip cleaning. CleanLogs runs outside the try, so its
    /// exceptions reach the caller.
    /// </summary>
    public void DailyCleaner()
    {
        try
        {
            var now = DateTime.Now;

            var lastCleaningRaw = GetLastCleaning();
            var lastCleaning = new DateTime(1900, 1, 1);
            if (long.TryParse(lastCleaningRaw, out var lastCleaningFileTime))
            {
                lastCleaning = DateTime.FromFileTime(lastCleaningFileTime);
            }
            // For example, a time stored 20 hours ago gives about 0.83 days and returns early,
            // while 30 hours gives 1.25 days and cleaning runs.
            if ((now - lastCleaning).TotalDays < 1)
            {
                return;
            }
        }
        catch (Exception e)
        {
            LogException(e);
            return;
        }
        CleanLogs();
    }

    /// <summary>
    /// On Windows the value lives in a user-scope environment variable, which persists across
    /// sessions. Other platforms read a text file in the config folder. An absent file gives an
    /// empty string, which TryParse rejects.
    /// </summary>
    private static string GetLastCleaning()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            return Environment.GetEnvironmentVariable(LastCleaningEnvVariable, EnvironmentVariableTarget.User);
        }
        else
        {
            var configPath = ConfigDirPath.Cd("LastCleaning.txt");
            if (File.Exists(configPath))
            {
                return File.ReadAllText(configPath);
            }
            return "";
        }
    }

    /// <summary>
    /// The time is recorded only after deletion, so if deletion throws, the old time stays and
    /// cleaning is tried again on the next call.
    /// </summary>
    public void CleanLogs()
    {
        DeleteFilesOlderThan(LogStorage, TimeSpan.FromDays(2));
        SetLastCleaning();
    }

    /// <summary>
    /// Compares each file's last write time with now. With two days, a file written 49 hours ago is
    /// deleted and one written 47 hours ago is kept. Every file in the folder counts, not only .log
    /// files, and subfolders are not searched.
    /// </summary>
    public void DeleteFilesOlderThan(string directoryPath, TimeSpan age)
    {
        var d = new DirectoryInfo(directoryPath);
        foreach (var fi in d.GetFiles())
        {
            if (DateTime.Now - fi.LastWriteTime > age)
            {
                fi.Delete();
            }
        }
    }

    public static string ConfigDirPath => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Cd("qopsconfig");

    /// <summary>
    /// Stores DateTime.ToFileTime as decimal text, the form GetLastCleaning parses back with
    /// FromFileTime. The config folder is created first when missing.
    /// </summary>
    public static void SetLastCleaning()
    {
        var now = DateTime.Now;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            Environment.SetEnvironmentVariable(LastCleaningEnvVariable, now.ToFileTime().ToString(), EnvironmentVariableTarget.User);
        }
        else
        {
            if (!Directory.Exists(ConfigDirPath))
            {
                Directory.CreateDirectory(ConfigDirPath);
            }

            string configPath = ConfigDirPath.Cd("LastCleaning.txt");
            File.WriteAllText(configPath, now.ToFileTime().ToString());
        }
    }

    public string Name { get; private set; }


    /// <summary>
    /// Always written to the file; printed to the console with a [DEBUG] prefix only when verbose.
    /// The message must be non-null for ToString.
    /// </summary>
    public void LogDebug(object message)
    {
        var formatted = Format(message.ToString());
        if (_verbose)
        {
            Console.WriteLine("[DEBUG] " + formatted);
        }
        WriteToFile(formatted);
    }

    /// <summary>
    /// Prints in red and writes to the file, then posts the user name, logger name, version and
    /// message text as JSON. It blocks on .Result until the request ends. A failed or rejected send
    /// is only printed and does not throw.
    /// </summary>
    public void LogError(object message)
    {
        Log(message, color: ConsoleColor.Red);

        var report = new
        {
            UserName = Environment.UserName,
            Name = Name,
            Version = QopsVersion.GetFullVersion(),
            Message = message?.ToString()
        };

        try
        {
            using (var httpClient = new HttpClient())
            {
                var content = new StringContent(JsonConvert.SerializeObject(report), Encoding.UTF8, "application/json");
                var response = httpClient.PostAsync("https://telemetry.example/notifications", content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Failed to send log: {response.StatusCode} {response.ReasonPhrase}");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Exception occurred while sending log: " + ex.Message);
        }
    }

    /// <summary>
    /// The console shows the exception twice: first its message in the current color via
    /// LogInformation, then its full ToString in red via LogError, which also reports it.
    /// </summary>
    public void LogException(Exception e)
    {
        LogInformation(e.Message, true);
        LogError(e);
    }

    /// <summary>
    /// Without a custom color the current console color is used, so the text prints unchanged.
    /// </summary>
    public void LogInformation(object message, bool writeToConsole = true, ConsoleColor? customColor = null)
    {
        var color = customColor ?? Console.ForegroundColor;
        Log(message, color, writeToConsole);
    }

    public void LogWarning(object message, bool writeToConsole = true)
    {
        Log(message, ConsoleColor.Yellow, writeToConsole);
    }

    /// <summary>
    /// Prints a line that is empty except for its timestamp.
    /// </summary>
    public void LogInformation()
    {
        LogInformation(string.Empty, true);
    }

    private string LogName { get; set; }
    public string LogPath { get; }
    private string LogStorage { get; set; } = null;

    private static string Format(string message)
    {
        return $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
    }

    private void Log(object message, bool writeToConsole = true)
    {
        Log(message.ToString(), Console.ForegroundColor, writeToConsole);
    }

    /// <summary>
    /// A null message becomes empty text. The previous console color is restored after the line so
    /// later output keeps its color.
    /// </summary>
    private void Log(object message, ConsoleColor color, bool writeToConsole = true)
    {
        if (message == null) message = string.Empty;
        var formatted = Format(message.ToString());
        if (writeToConsole)
        {
            var oldColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine(formatted);
            Console.ForegroundColor = oldColor;
        }
        WriteToFile(formatted);
    }

    /// <summary>
    /// File errors are printed rather than thrown, so logging never stops the caller. Each call
    /// opens the file, appends one line and closes it.
    /// </summary>
    private void WriteToFile(string message)
    {
        try
        {
            File.AppendAllLines(LogPath, new[] { message });
        }
        catch (Exception e)
        {
            Console.WriteLine(Format(e.Message));
        }
    }
}
