/*
 * Throttles repeated failed logins by keeping per-user failure counts and lockout end times in
 * FailedLogins.json under the application root. IncrementCounter lengthens the lockout
 * exponentially for known app users, ResetCounter drops a user's record, and IsLockedOut reports
 * the seconds left. Every read and write goes through GetFailedEntries and UpdateFailedEntries,
 * which rewrite the whole list each time.
 */
using Newtonsoft.Json;
using SCIM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;

namespace SCIMConnector.Helpers
{
    public static class DelayResponseHelper
    {
        /// <summary>
        /// Guards all file access; Monitor locks are re-entrant, so IncrementCounter and
        /// ResetCounter hold it across their read and write, making the update one step within this
        /// process.
        /// </summary>
        private static readonly object FailedLoginFileLock = new object();

        private static string FailedLoginFilePath
        {
            get
            {
                return HostingEnvironment.MapPath("~/FailedLogins.json");
            }
        }

        public static FailedLogin IncrementCounter(string user)
        {
            var appUsers = ConfigManager.GetAppUsers().Result;

            // Only exact, case-sensitive app user names are tracked; any other name returns null
            // without touching the file.
            if (appUsers.Exists(eu => eu.UserName == user))
            {

                // A first failure locks the user for one second.
                var flEntry = new FailedLogin()
                {
                    FailedLoginCount = 1,
                    User = user,
                    LockedOutTime = DateTime.Now.AddSeconds(1)
                };
                lock (FailedLoginFileLock)
                {
                    var entries = GetFailedEntries();
                    bool exists = false;
                    if (entries != null)
                    {
                        // Matching entries are the same objects held in entries, so changing them
                        // here is what gets saved below.
                        entries.Where(entry => entry.User == user).ToList().ForEach(entry =>
                        {
                            exists = true;
                            // The count is raised first, then the lockout is 2^count × 2000 ms:
                            // the second failure gives 8 s, the third 16 s.
                            entry.LockedOutTime = DateTime.Now.AddMilliseconds(Math.Pow(2, entry.FailedLoginCount = entry.FailedLoginCount + 1) * 2000);
                            flEntry = entry;
                        });
                    }
                    else
                    {
                        entries = new List<FailedLogin>();
                    }
                    if(!exists)
                    {
                        entries.Add(flEntry);
                    }
                    UpdateFailedEntries(entries);
                    return flEntry;
                }
            }
            else
            {
                return null;
            }
        }

        public static void ResetCounter(string user)
        {
            lock (FailedLoginFileLock)
            {
                var entries= GetFailedEntries();
                if (entries != null)
                {
                    entries.RemoveAll(entry=>entry.User==user);
                    UpdateFailedEntries(entries);
                }
            }
        }

        /// <summary>
        /// Returns the remaining lockout in whole seconds, or 0 when there is no record or it has
        /// expired.
        /// </summary>
        public static int IsLockedOut(string user)
        {
            var entries = GetFailedEntries();
            if (entries != null)
            {
                var failedLogin = entries.FirstOrDefault(entry=>entry.User==user && entry.LockedOutTime>DateTime.Now);
                if(failedLogin!=null)
                {
                    if(failedLogin.LockedOutTime!=null)
                    {
                        return failedLogin.Counter;
                    }

                }
            }
            return 0;
        }

        public static List<FailedLogin> GetFailedEntries()
        {
            lock (FailedLoginFileLock)
            {
                // OpenOrCreate makes a missing file count as empty; FileShare.None blocks any
                // other open while this stream is held.
                using (FileStream fs = new FileStream(FailedLoginFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        var json = sr.ReadToEnd();
                        // An empty file gives null, which callers treat as no entries.
                        if (!String.IsNullOrEmpty(json))
                        {
                            return JsonConvert.DeserializeObject<List<FailedLogin>>(json);
                        }
                        return null;
                    }
                }
            }
        }
        public static void UpdateFailedEntries(List<FailedLogin> failedLogins)
        {
            lock (FailedLoginFileLock)
            {
                using (FileStream fs = new FileStream(FailedLoginFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        // Truncating first keeps a shorter JSON text from leaving old bytes at the
                        // end.
                        fs.SetLength(0);
                        sw.Write(JsonConvert.SerializeObject(failedLogins));
                        sw.Flush();
                    }
                }
            }
        }




    }

    public class FailedLogin
    {

        public string User { get; set; }
        public int FailedLoginCount { get; set; }
        public DateTime? LockedOutTime { get; set; }
        /// <summary>
        /// Not stored; example: a lockout ending 7.6 s from now gives 8.
        /// </summary>
        [JsonIgnore]
        public int Counter
        {
            get
            {
                return Convert.ToInt32(Math.Round(LockedOutTime.Value.Subtract(DateTime.Now).TotalSeconds));
            }
        }
    }
}
