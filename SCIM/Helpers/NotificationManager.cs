/*
 * Keeps notifications in a single JSON file under a configurable folder, newest first. Add reads
 * the whole list, inserts the new entry at the front and rewrites the file. GetNotifications reads
 * the file back on a worker thread.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using SCIM;
using SCIM.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Identity;

namespace SCIM.Helpers
{
    /// <summary>
    /// Entry shape written to and read from the notifications file.
    /// </summary>
    public class Notification
    {
        public DateTime DateTime { get; set; }
        public string Message { get; set; }
    }

    public class NotificationManager
    {
        public static string NotificationFolder
        {
            get
            {
                // With no setting, falls back to the content root with a trailing separator
                // appended, because the file name is concatenated directly. A configured path is
                // used as given.
                var notificationFolder = System.Configuration.ConfigurationManager.AppSettings["NOTIFICATION_PATH"];

                if (string.IsNullOrEmpty(notificationFolder))
                    return Path.Combine(ScimConstants.ContentRootPath) + Path.DirectorySeparatorChar;

                return notificationFolder;
            }
        }
        public static string FileName => "notifications";

        public static void Add(Notification message)
        {
            var notificationFolder = NotificationFolder;
            var filePath = notificationFolder + FileName + ".json";

            if (!Directory.Exists(notificationFolder))
            {
                Directory.CreateDirectory(notificationFolder);
            }

            var notifications = new List<Notification>();

            // A missing file starts a fresh list, so the first Add creates the file.
            if (File.Exists(filePath))
            {
                var json = File.ReadAllText(filePath);
                notifications = JsonConvert.DeserializeObject<List<Notification>>(json);
            }

            // Inserting at index 0 keeps the newest notification at the top of the file.
            notifications.Insert(0, message);

            var text = Convert.ToString(JToken.FromObject(notifications));
            File.WriteAllText(filePath, text);
        }

        public static async Task<List<Notification>> GetNotifications()
        {
            var notificationFolder = NotificationFolder;

            var notifications = new List<Notification>();

            // Null means the folder is missing. An existing folder without the file yields an
            // empty list.
            if (Directory.Exists(notificationFolder))
            {
                await Task.Run(() =>
                {
                    var filePath = notificationFolder + FileName + ".json";
                    if (!File.Exists(filePath))
                        return;

                    var json = File.ReadAllText(filePath);
                    notifications = JsonConvert.DeserializeObject<List<Notification>>(json);
                });

                return notifications;
            }

            return null;
        }
    }
}
