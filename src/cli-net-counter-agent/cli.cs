/*
 * Polls the local machine for the user who owns the console session and reports changes to an
 * external agent executable. Each poll enumerates sessions through wtsapi32 and matches them
 * against the session ID parsed from `query session console`. It then resolves domain, first group
 * and display name through Active Directory, falling back to local values. The static *_cur fields
 * hold the result of the current poll and the *_old fields hold the last user announced as logged
 * in; comparing them decides whether a login, logout or periodic reload is sent. The same result
 * is mirrored into a '#'-separated file that is emptied when no console user is found.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net.Security;
using System.Threading;

namespace cli
{
    class Program
    {
        /// <summary>
        /// Executable that receives every login, logout and reload notification as command-line
        /// arguments.
        /// </summary>
        public static string init_exe = @"C:\Program Files\VALRIVIA\Agent\sbin\init.exe";
        /// <summary>
        /// Holds "domain#group#user" for the console user, or nothing when none is found; rewritten
        /// on every poll that finds one.
        /// </summary>
        public static string sso_file = @"c:\program files\valrivia\agent\tmp\data.sso";
        /// <summary>
        /// Only the existence of this file matters: users() checks it at the start of each poll and
        /// sets debug, so logging can be switched on or off without a restart.
        /// </summary>
        public static string debug_file = @"c:\program files\valrivia\agent\etc\debug";

        /// <summary>
        /// Either "ad" or "local"; set while matching the session, and downgraded to "local" when
        /// the later directory lookup fails.
        /// </summary>
        public static string domain_type;

        public static bool debug = false;

        /// <summary>
        /// Counts polls since the last login or reload; see the reload branch in users() for how it
        /// reaches 30.
        /// </summary>
        public static int reload = 0;

        /// <summary>
        /// The *_cur fields describe the console user found by the current poll. The *_old fields
        /// keep the user last announced with --login and are cleared once a logout is sent, so an
        /// empty username_old means nobody is announced.
        /// </summary>
        public static string username_cur = "";
        public static string group_cur;
        public static string domain_cur;
        public static string displayname_cur;
        public static string username_old = "";
        public static string group_old;
        public static string domain_old;
        public static string displayname_old;

        /// <summary>
        /// Plain record of one terminal session as yielded by GetUsers.
        /// </summary>
        public class Users_Info
        {
            private string domain;
            private string user;
            private int sessionID;

            public string Domain
            {
                get { return domain; }
                set { domain = value; }
            }

            public string User
            {
                get { return user; }
                set { user = value; }
            }

            public int SessionID
            {
                get { return sessionID; }
                set { sessionID = value; }
            }

            public override string ToString()
            {
                return string.Format("{0}\\{1}: {2}", Domain, User, SessionID);
            }
        }

        // объявляем класс для хранения списка пользователей
        public class Users_Logins
        {
            // описание DLL функций WinAPI

            [DllImport("wtsapi32.dll")]
            private static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);

            [DllImport("wtsapi32.dll")]
            private static extern void WTSCloseServer(IntPtr hServer);

            /// <summary>
            /// Fills ppSessionInfo with a native array of count WTS_SESSION_INFO records and
            /// returns nonzero on success; the array is released with WTSFreeMemory, and Version
            /// must be 1.
            /// </summary>
            [DllImport("wtsapi32.dll")]
            private static extern Int32 WTSEnumerateSessions(
                IntPtr hServer,
                [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
                [MarshalAs(UnmanagedType.U4)] Int32 Version,
                ref IntPtr ppSessionInfo,
                [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

            [DllImport("wtsapi32.dll")]
            private static extern void WTSFreeMemory(IntPtr pMemory);

            /// <summary>
            /// Allocates a native buffer holding the requested field; the caller releases it with
            /// WTSFreeMemory.
            /// </summary>
            [DllImport("Wtsapi32.dll")]
            private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

            // создаём перечисления для WinAPI

            public enum WTS_INFO_CLASS
            {
                /// <summary>
                /// Members get their native values by position, so WTSUserName is 5 and
                /// WTSDomainName is 7; inserting or reordering members would query a different
                /// field.
                /// </summary>
                WTSInitialProgram,
                WTSApplicationName,
                WTSWorkingDirectory,
                WTSOEMId,
                WTSSessionId,
                WTSUserName,
                WTSWinStationName,
                WTSDomainName,
                WTSConnectState,
                WTSClientBuildNumber,
                WTSClientName,
                WTSClientDirectory,
                WTSClientProductId,
                WTSClientHardwareId,
                WTSClientAddress,
                WTSClientDisplay,
                WTSClientProtocolType
            }

            public enum WTS_CONNECTSTATE_CLASS
            {
                /// <summary>
                /// Declared order gives the native numbering starting with WTSActive as 0; it must
                /// line up with the State field read from each session record.
                /// </summary>
                WTSActive,
                WTSConnected,
                WTSConnectQuery,
                WTSShadow,
                WTSDisconnected,
                WTSIdle,
                WTSListen,
                WTSReset,
                WTSDown,
                WTSInit
            }

            /// <summary>
            /// Sequential layout mirrors the native session record, so Marshal.SizeOf gives the
            /// stride used to walk the array in GetUsers.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct WTS_SESSION_INFO
            {
                public Int32 SessionID;

                [MarshalAs(UnmanagedType.LPStr)]
                public String pWinStationName;

                public WTS_CONNECTSTATE_CLASS State;
            }

            // методы

            public static IntPtr OpenServer(String Name)
            {
                return WTSOpenServer(Name);
            }

            public static void CloseServer(IntPtr ServerHandle)
            {
                WTSCloseServer(ServerHandle);
            }

            /// <summary>
            /// Iterator method: nothing runs, not even OpenServer, until enumeration starts. The
            /// finally blocks run when the caller finishes or breaks out of its foreach, which is
            /// what frees the native buffers and closes the handle when users() stops at the
            /// matching session.
            /// </summary>
            public static IEnumerable<Users_Info> GetUsers(String ServerName)
            {
                IntPtr server = OpenServer(ServerName);

                try
                {
                    IntPtr ppSessionInfo = IntPtr.Zero;
                    IntPtr buffer = IntPtr.Zero;
                    IntPtr strptr = IntPtr.Zero;

                    Int32 count = 0;
                    // count receives the number of records; when retval is zero no session is
                    // yielded.
                    Int32 retval = WTSEnumerateSessions(server, 0, 1, ref ppSessionInfo, ref count);
                    Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

                    // The array is walked as a 64-bit address: record i is read at ppSessionInfo +
                    // i * dataSize, because current advances by dataSize after each read.
                    Int64 current = (Int64)ppSessionInfo;
                    uint bytes = 0;

                    if (retval != 0)
                    {
                        try
                        {
                            for (int i = 0; i < count; i++)
                            {
                                WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)current, typeof(WTS_SESSION_INFO));
                                current += dataSize;

                                // User and domain names come from two separate queries per
                                // session; both buffers stay allocated until the consumer resumes
                                // after the yield.
                                WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSUserName, out buffer, out bytes);
                                WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSDomainName, out strptr, out bytes);

                                try
                                {
                                    // PtrToStringAnsi copies the text into managed strings, so
                                    // freeing the native buffers afterwards does not affect the
                                    // yielded object.
                                    yield return new Users_Info()
                                    {
                                        Domain = Marshal.PtrToStringAnsi(strptr),
                                        User = Marshal.PtrToStringAnsi(buffer),
                                        SessionID = si.SessionID
                                    };
                                }
                                finally
                                {
                                    WTSFreeMemory(buffer);
                                    WTSFreeMemory(strptr);
                                }
                            }
                        }
                        finally
                        {
                            WTSFreeMemory(ppSessionInfo);
                        }
                    }
                }
                finally
                {
                    CloseServer(server);
                }
            }
        }

        /// <summary>
        /// Does nothing unless debug is set; otherwise echoes to the console and appends a
        /// timestamped line to the log file, opening and closing it on every call.
        /// </summary>
        public static void Log_Write(string log)
        {
            if (debug == false)
            {
                return;
            }

            Console.WriteLine("mod_sso => " + log);
            
            StreamWriter writer = File.AppendText(@"C:\Program Files\VALRIVIA\Agent\tmp\mod_sso.log");
            string str_date = string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
            writer.WriteLine(str_date + " -- " + log);
            writer.Close();
        }

        /// <summary>
        /// Builds the command line for the agent executable and starts it without waiting, so the
        /// result is 0 whatever the executable does; proc is the action switch such as --login.
        /// </summary>
        public static int Send_Data_to_VALRIVIA(string proc, string username, string groupname, string domainname, string displayname)
        {
            // Spaces in the display name become '#', so "A B" is sent as "A#B".
            if (!string.IsNullOrEmpty(displayname))
                displayname = displayname.Replace(" ", "#");

            // Only the display name is always quoted. The others are quoted only when needed, so
            // user jdoe yields --user=jdoe, while a null group yields --group= with nothing after
            // it.
            var command = "--send ad " + proc + " --user=" + Quote_Arg(username, false) + " --group=" + Quote_Arg(groupname, false) + " --domain=" + Quote_Arg(domainname, false) + " --display=" + Quote_Arg(displayname, true);
            
            ProcessStartInfo start = new ProcessStartInfo();
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.RedirectStandardOutput = false;
            start.UseShellExecute = false;
            start.FileName = init_exe;
            start.Arguments = command;
            
            Process proc_run = new Process();
            proc_run.StartInfo = start;
            
            proc_run.Start();
            
            return 0;
        }

        /// <summary>
        /// Quotes an argument so that the standard Windows command-line parser returns the original
        /// text. Backslashes are special only before a double quote, so runs of them are counted
        /// and written out once the next character is known.
        /// </summary>
        private static string Quote_Arg(string value, bool force)
        {
            if (value == null)
                value = "";

            // Unforced values with no whitespace or double quote are passed through unchanged.
            if (!force && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return value;

            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // N backslashes before a quote become 2N+1 so the quote stays literal: x"y
                    // gives "x\"y", and x\"y gives "x\\\"y".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Backslashes not followed by a quote are copied as they are.
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Runs `query session console` and returns the user-column token of the console line, or
        /// an empty string. A line counts only when it contains "console" and splits into exactly
        /// four tokens. Because res is reset after every line, a value survives only through the
        /// break.
        /// </summary>
        public static string Get_Console_User_Name()
        {
            ProcessStartInfo start = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                FileName = "query",
                Arguments = "session console"
            };

            Process proc_run = new Process();
            proc_run.StartInfo = start;
            
            proc_run.Start();

            char[] sep = { ' ' };
            string res = "";
            string line;
            while ((line = proc_run.StandardOutput.ReadLine()) != null)
            {
                if (line.Contains("console"))
                {
                    string[] q = line.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                    if (q.Length == 4)
                    {
                        if (q[1] != "")
                        {
                            res = q[1];
                            break;
                        }
                        else
                        {
                            res = "";
                        }
                    }
                    else
                    {
                        res = "";
                    }
                }
                res = "";
            }
            
            return res;
        }

        /// <summary>
        /// Same parse as Get_Console_User_Name but returns the third token, the session ID:
        /// "console jdoe 1 Active" splits into four tokens and gives "1".
        /// </summary>
        public static string Get_Console_User_ID()
        {
            ProcessStartInfo start = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                FileName = "query",
                Arguments = "session console"
            };

            Process proc_run = new Process();
            proc_run.StartInfo = start;

            proc_run.Start();

            char[] sep = { ' ' };
            string res = "";
            string line;
            while ((line = proc_run.StandardOutput.ReadLine()) != null)
            {
                if (line.Contains("console"))
                {
                    string[] q = line.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                    if (q.Length == 4)
                    {
                        if (q[1] != "")
                        {
                            res = q[2];
                            break;
                        }
                        else
                        {
                            res = "";
                        }
                    }
                    else
                    {
                        res = "";
                    }
                }
                res = "";
            }

            return res;
        }

        /// <summary>
        /// One poll: finds the console user, resolves domain, group and display name, and compares
        /// them with the last announced user to decide what to send. It keeps no local memory
        /// between calls; all state lives in the static fields.
        /// </summary>
        public static void users()
        {
            if (File.Exists(debug_file) == true)
                debug = true;
            else
                debug = false;

            IEnumerable<Users_Info> users = Users_Logins.GetUsers("localhost");
            // An empty sid matches no session, since a session ID formatted as text is never
            // empty, so the poll falls into the no-user branch.
            string sid = Get_Console_User_ID();
            bool found = false;
            
            foreach (Users_Info usr in users)
            {
                if (sid == usr.SessionID.ToString())
                {
                    // Creating a domain context for the session's domain throws when that domain
                    // cannot be reached as a directory domain; that exception is what marks the
                    // user as local.
                    try
                    {
                        using PrincipalContext ad = new PrincipalContext(ContextType.Domain, usr.Domain);
                        
                        // The domain reported for directory users is the computer's domain, not
                        // the session's domain string.
                        domain_type = "ad";
                        using System.DirectoryServices.ActiveDirectory.Domain computer_domain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                        domain_cur = computer_domain.ToString();
                    }
                    catch
                    {
                        domain_type = "local";
                        domain_cur = ".";
                        group_cur = "nogroup";
                    }
                    // group_cur is not set on the directory path here; it is filled in by the
                    // lookup further down.
                    username_cur = usr.User.ToString();

                    found = true;
                    break;
                }
                else
                {
                    found = false;
                }
            }

            // No console session matched: announce logout for any previously announced user, empty
            // the SSO file and forget that user; reload is not advanced on this path.
            if (found != true)
            {
                if (username_old != "")
                {
                    Log_Write("Logout: Send_to_VALRIVIA");
                    Log_Write("Logout: Username: " + username_old + ", Group: " + group_old + ", Domain: " + domain_old + ", DisplayName: " + displayname_old);

                    Send_Data_to_VALRIVIA("--logout", username_old, group_old, domain_old, displayname_old);
                }

                File.WriteAllText(sso_file, "");
                username_old = "";
                domain_old = "";
                group_old = "";
                displayname_old = "";
            }
            else
            {
                if (domain_type == "ad")
                {
                    // Looks the user up in the default domain context. Any failure switches the
                    // user to local values, including no matching principal, where user is null
                    // and GetGroups throws.
                    try
                    {
                        using PrincipalContext ad = new PrincipalContext(ContextType.Domain);
                        using UserPrincipal user = UserPrincipal.FindByIdentity(ad, username_cur);
                        using PrincipalSearchResult<Principal> groups = user.GetGroups();

                        // Only the first group returned is used, with spaces removed and
                        // lowercased, so "Domain Users" becomes "domainusers"; if no group is
                        // returned, group_cur keeps its value from an earlier poll.
                        foreach (Principal grp in groups)
                        {
                            using GroupPrincipal gp = (GroupPrincipal)grp;
                            group_cur = gp.SamAccountName.Replace(" ", "").ToLower();
                            break;
                        }

                        displayname_cur = user.DisplayName;
                        domain_type = "ad";
                    }
                    catch
                    {
                        domain_type = "local";
                        displayname_cur = username_cur;
                        domain_cur = ".";
                        group_cur = "nogroup";
                    }
                }
                else
                {
                    displayname_cur = username_cur;
                    domain_cur = ".";
                    group_cur = "nogroup";
                }

                // Display name is not compared, so a change to it alone triggers neither a login
                // nor a reload.
                if ((domain_cur == domain_old) && (username_cur == username_old) && (group_cur == group_old))
                {
                    // проверка reload в течение 5 минут
                    if (reload == 30)
                    {
                        // Login leaves reload at 2 and each unchanged poll adds one, so this
                        // branch is reached on the 29th unchanged poll, about 290 seconds at the
                        // 10-second sleep. Setting 1 here plus the increment below restarts the
                        // same cycle.
                        reload = 1;
                        
                        Send_Data_to_VALRIVIA("--reload", username_cur, group_cur, domain_cur, displayname_cur);
                        
                        Log_Write("Reload: Send_to_VALRIVIA");
                        Log_Write("Reload: Username: " + username_cur + ", Group: " + group_cur + ", Domain: " + domain_cur + ", DisplayName: " + displayname_cur);
                    }

                    // Rewritten on every unchanged poll; a local user jdoe gives ".#nogroup#jdoe".
                    File.WriteAllText(sso_file, domain_cur + "#" + group_cur + "#" + username_cur);
                }
                else
                {
                    // отправка сведений о выходе пользователя
                    if (username_old != "")
                    {
                        // Different user, group or domain than the announced one: this poll only
                        // sends the logout and clears the old fields. It returns before the SSO
                        // file and reload are touched; the next poll sees username_old empty and
                        // announces the new user.
                        Log_Write("Logout: Send_to_VALRIVIA");
                        Log_Write("Logout: Username: " + username_old + ", Group: " + group_old + ", Domain: " + domain_old + ", DisplayName: " + displayname_old);

                        Send_Data_to_VALRIVIA("--logout", username_old, group_old, domain_old, displayname_old);
                        username_old = "";
                        domain_old = "";
                        group_old = "";
                        displayname_old = "";
                        return;
                    }
                    
                    // Recorded as announced before sending the login, so later polls compare
                    // against this user.
                    domain_old = domain_cur;
                    username_old = username_cur;
                    group_old = group_cur;
                    displayname_old = displayname_cur;

                    Log_Write("Login: Send_to_VALRIVIA");
                    Log_Write("Login: Username: " + username_cur + ", Group: " + group_cur + ", Domain: " + domain_cur + ", DisplayName: " + displayname_cur);

                    Send_Data_to_VALRIVIA("--login", username_cur, group_cur, domain_cur, displayname_cur);

                    File.WriteAllText(sso_file, domain_cur + "#" + group_cur + "#" + username_cur);
                    // Set to 1 so the increment below leaves 2, starting the reload count.
                    reload = 1;
                }

                reload++;
            }
        }

        /// <summary>
        /// Loops forever, one poll every 10 seconds plus the time the poll itself takes. The static
        /// fields carry state from poll to poll, and an exception escaping users() ends the
        /// process.
        /// </summary>
        private static void Main(string[] args)
        {
            while (true)
            {
                users();
                Thread.Sleep(10000); // задержка 10 секунд
            }
        }
    }
}
