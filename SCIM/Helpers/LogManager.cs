/*
 * Writes log entries as JSON arrays into files that rotate hourly, weekly or daily according to a
 * setting, and reads them back. Both Add overloads end in WriteToFile. WriteToFile picks the file
 * for the current time, then under a static lock loads the array, appends one entry and rewrites
 * the file. GetLogs reads each file under the same lock.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using scim;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SCIM.Helpers
{
    public class LogManager
    {
        /// <summary>
        /// A non-empty LOG_PATH is returned as given, and file names are appended to it directly,
        /// so it needs a trailing separator. Only when it is empty does the choice fall to a Log/
        /// subfolder of the content root, or of the shared folder in a high-availability setup.
        /// </summary>
        public static string LogFolder
        {
            get
            {
                var logFolder = ScimConstants.ApplicationSettings.LOG_PATH;

                if (string.IsNullOrEmpty(logFolder))
                    if (Program.IsHighAvailabilitySetup == false)
                    {
                        return Path.Combine(ScimConstants.ContentRootPath, "Log/");
                    }
                    else
                    {
                        return Path.Combine(Program.SharedFolderPath, "Log/");
                    }

                return logFolder;
            }
        }

        public static Queue<Log> LogQueue { get; set; }

        private static readonly object LogFileLock = new object();

        public static async Task Add(Log log)
        { 
            WriteToFile(log);
        }

        /// <summary>
        /// Builds an entry from the message and, when an HTTP context exists, from the current
        /// request. Any exception, including one from DNS or from reading the response, is
        /// swallowed and the entry is lost.
        /// </summary>
        public static async Task Add(string message, HttpStatusCode code = HttpStatusCode.BadRequest, dynamic response = null)
        {
            try
            {
                var log = new Log();

                if (HttpContextHelper.Current != null)
                {
                    var host = await System.Net.Dns.GetHostEntryAsync(Dns.GetHostName());
                    // Takes the first IPv4 address of this server's own host name. When there is
                    // none, the interpolation below yields an empty string and Origin falls back
                    // to the request Host value.
                    var ipaddress = host.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
                    
                    log.User = HttpContextHelper.Current.User.Identity.Name;
                    log.RequestURI = new Uri(HttpContextHelper.Current.Request.GetDisplayUrl());
                    log.Origin = !string.IsNullOrEmpty($"{ipaddress}") ? $"{ipaddress}" : Convert.ToString(HttpContextHelper.Current.Request.Host.Value);
                    log.Action = HttpContextHelper.Current.Request.Method;
                }

                log.DateTime = DateTime.Now;
                log.Message = message;

                if ((response != null) && (response is HttpResponseMessage))
                {
                    log.Message += $" Response: {await response.Content.ReadAsStringAsync()}";
                }

                log.ResponseStatus = code;

                WriteToFile(log);
            }
            catch (Exception ex)
            {

            }
        }

        public static void WriteToFile(Log log)
        {
            try
            {
                var fileName = string.Empty;

                // Parse throws on an unknown setting value, and the catch below absorbs it, so
                // nothing is written for this entry.
                var logFrequency = (LogFrequency)Enum.Parse(typeof(LogFrequency), ScimConstants.Settings.LOG_FREQUENCY);

                switch (logFrequency)
                {
                    case LogFrequency.Hourly:
                        fileName = DateTime.Now.ToString("yyyyMMddHH");
                        break;

                    case LogFrequency.Weekly:
                        // Weeks start on Monday, and week 1 is the one containing January 1. The
                        // number is not zero-padded, so week 7 gives the year digits followed by
                        // 7.
                        int week = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(DateTime.Now, CalendarWeekRule.FirstDay, DayOfWeek.Monday);
                        fileName = DateTime.Now.Year.ToString() + week.ToString();
                        break;

                    default:
                        fileName = DateTime.Now.ToString("yyyyMMdd");
                        break;
                }

                var logFolder = LogFolder;
                var filePath = logFolder + fileName + ".log";

                if (!Directory.Exists(logFolder))
                {
                    Directory.CreateDirectory(logFolder);
                }

                // Reading, appending and rewriting must happen as one step. Otherwise two writers
                // could load the same array and one entry would be dropped. The whole file is
                // rewritten for each entry.
                lock (LogFileLock)
                {
                    var logJArray = new JArray();

                    if (File.Exists(filePath))
                    {
                        var contents = File.ReadAllText(filePath);
                        logJArray = JArray.Parse(contents);
                    }

                    var logToken = JObject.FromObject(log);
                    logJArray.Add(logToken);

                    var text = Convert.ToString(logJArray);
                    File.WriteAllText(filePath, text);
                }
            }
            catch (Exception ex)
            {
            }
        }

        public static async Task<List<Log>> GetLogs()
        {
            var logFolder = LogFolder;
            var logs = new List<Log>();

            if (Directory.Exists(logFolder))
            {
                await Task.Run(() =>
                {
                    foreach (var fi in Directory.EnumerateFiles(logFolder, "*.log"))
                    {
                        string json;
                        lock (LogFileLock)
                            json = File.ReadAllText(fi);
                        var filelogs = JsonConvert.DeserializeObject<List<Log>>(json);

                        logs.AddRange(filelogs);
                    }
                });

                return logs;
            }

            // Null, rather than an empty list, means the folder does not exist yet.
            return null;
        }
    }
}
