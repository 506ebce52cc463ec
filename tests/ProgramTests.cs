// The agent's jobs (shared/PROJECT.md), driven through Program.users() as Main drives it, over the
// stand-ins in stubs/: each test runs in a work folder of its own, which holds the session table,
// the link named as init.exe, and the files that the Windows paths of cli.cs name.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cli.tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose give every test its
    /// own fresh folder. Parallel runs are off because tests change the process-wide current
    /// directory and Program's static fields.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string Login_Alice = "--send ad --login --user=alice --group=nogroup --domain=. --display=alice";
        const string Logout_Alice = "--send ad --logout --user=alice --group=nogroup --domain=. --display=alice";
        /// <summary>
        /// Absolute path of the debug log. The last test checks that it is absent without the debug
        /// file and written with it.
        /// </summary>
        const string Mod_Sso_Log = @"C:\Program Files\VALRIVIA\Agent\tmp\mod_sso.log";

        /// <summary>
        /// Field initializers run before the constructor body, so this holds the directory from
        /// before the switch to work, and Dispose can return there.
        /// </summary>
        readonly string home = Directory.GetCurrentDirectory();
        /// <summary>
        /// Each instance gets a new, uniquely named temporary folder with the prefix "sso".
        /// </summary>
        readonly string work = Directory.CreateTempSubdirectory("sso").FullName;

        public ProgramTests()
        {
            Directory.SetCurrentDirectory(work);
            // The link is made after the directory switch, so a relative Program.init_exe lands in
            // work. It has to exist before any call that sends data.
            File.CreateSymbolicLink(Program.init_exe, Stub("init"));

            // Program's state is static: with nobody logged in before, a login sets all the rest again
            Program.username_old = "";
        }

        public void Dispose()
        {
            // The test leaves work before deleting it, so the recursive delete never removes the
            // current directory.
            Directory.SetCurrentDirectory(home);
            Directory.Delete(work, true);
        }

        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time. For example,
        /// /repo/tests/ProgramTests.cs plus "..", "..", "stubs", "init" resolves to
        /// /repo/stubs/init.
        /// </summary>
        static string Stub(string name, [CallerFilePath] string here = "")
        {
            return Path.GetFullPath(Path.Combine(here, "..", "..", "stubs", name));
        }

        /// <summary>
        /// Calling it with no rows leaves an empty table, that is, no sessions at all.
        /// </summary>
        static void Sessions(params string[] rows)
        {
            File.WriteAllLines("sessions", rows);
        }

        // init is started and not waited for: wait for n calls, then a little longer for a call too many
        static string[] Sent(int n)
        {
            // The loop checks every 50 ms, at most 300 times, about 15 s. If fewer than n lines
            // ever arrive, it simply ends and the assertion shows what came.
            for (int i = 0; i < 300 && (!File.Exists("init.log") || File.ReadAllLines("init.log").Length < n); i++)
                Thread.Sleep(50);
            // The extra wait gives a surplus call time to appear, so an exact-array assertion
            // catches it.
            Thread.Sleep(200);
            // A missing log gives an empty array instead of an exception.
            return File.Exists("init.log") ? File.ReadAllLines("init.log") : new string[0];
        }

        static string Sso()
        {
            return File.ReadAllText(Program.sso_file);
        }

        [Fact]
        public void Start_polls_for_ever()
        {
            Sessions("1 console alice WORKGROUP");
            // The built agent runs as its own process, so Main's loop is tested. The child
            // inherits work as its current directory.
            using (Process agent = Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "cli.dll")))
            {
                try
                {
                    Assert.Equal(new[] { Login_Alice }, Sent(1));
                    // Emptying the table while the agent runs must make its next poll log out.
                    Sessions();
                    Assert.Equal(new[] { Login_Alice, Logout_Alice }, Sent(2));
                }
                finally
                {
                    // The agent never stops by itself, so it is killed even when an assertion
                    // fails.
                    agent.Kill();
                }
            }
        }

        [Fact]
        public void Login_sends_the_console_user_once_and_writes_data_sso()
        {
            // Only the console row counts. The second poll sees the same user, and Sent's extra
            // wait proves nothing more is sent.
            Sessions("2 rdp-tcp#0 bob CORP", "1 console alice WORKGROUP");
            Program.users();
            Program.users();

            Assert.Equal(new[] { Login_Alice }, Sent(1));
            // The layout is domain#group#user.
            Assert.Equal(".#nogroup#alice", Sso());
        }

        [Fact]
        public void Logout_when_nobody_holds_the_console_empties_data_sso()
        {
            Sessions("1 console alice WORKGROUP");
            Program.users();
            // The test waits for the login first, so the log order is fixed before the logout is
            // sent.
            Sent(1);
            // A console row without a user means nobody holds the console.
            Sessions("1 console");
            Program.users();

            Assert.Equal(new[] { Login_Alice, Logout_Alice }, Sent(2));
            Assert.Equal("", Sso());
        }

        [Fact]
        public void Change_of_user_logs_out_then_logs_in_on_the_next_poll()
        {
            Sessions("1 console alice WORKGROUP");
            Program.users();
            Sent(1);
            Sessions("1 console bob WORKGROUP");
            // A change of user gives only the logout on this poll. Bob's login waits for the next
            // one.
            Program.users();
            Assert.Equal(new[] { Login_Alice, Logout_Alice }, Sent(2));

            Program.users();
            Assert.Equal("--send ad --login --user=bob --group=nogroup --domain=. --display=bob", Sent(3)[2]);
            Assert.Equal(".#nogroup#bob", Sso());
        }

        [Fact]
        public void Reload_once_when_the_counter_reaches_30()
        {
            Sessions("1 console alice WORKGROUP");
            Program.users();
            // This covers polls 2 to 29, so 29 polls in all, none of which may reload.
            for (int poll = 2; poll < 30; poll++)
                Program.users();
            Assert.Equal(new[] { Login_Alice }, Sent(1));

            // Polls 30 and 31 together must add exactly one reload.
            Program.users();
            Program.users();
            Assert.Equal(new[] { Login_Alice, "--send ad --reload --user=alice --group=nogroup --domain=. --display=alice" }, Sent(2));
        }

        [Fact]
        public void Init_gets_each_value_whole_and_spaces_in_the_display_name_as_hashes()
        {
            // The literal is g\"q. In the expected line the space, backslash and quote come back
            // escaped, each value whole, while the display's space is sent as #.
            Program.Send_Data_to_VALRIVIA("--login", "ann lee", "g\\\"q", ".", "Ann Lee");

            Assert.Equal(new[] { @"--send ad --login --user=ann\ lee --group=g\\\""q --domain=. --display=Ann#Lee" }, Sent(1));

            // a domain account may have no display name
            Program.Send_Data_to_VALRIVIA("--login", "ann", "staff", "CORP", null);
            Assert.Equal("--send ad --login --user=ann --group=staff --domain=CORP --display=", Sent(2)[1]);
        }

        [Fact]
        public void Debug_log_only_with_the_debug_file()
        {
            // Console output is captured here and restored in finally, so later tests print
            // normally.
            TextWriter stdout = Console.Out;
            StringWriter console = new StringWriter();
            Console.SetOut(console);
            try
            {
                Sessions("1 console alice WORKGROUP");
                Program.users();
                Assert.Equal("", console.ToString());
                Assert.False(File.Exists(Mod_Sso_Log));

                // An empty debug file is enough to turn on logging for the next poll.
                File.WriteAllText(Program.debug_file, "");
                Sessions("1 console");
                Program.users();
            }
            finally
            {
                Console.SetOut(stdout);
            }

            Assert.StartsWith("mod_sso => Logout: Send_to_VALRIVIA", console.ToString());
            // Each log line starts with a yyyy-MM-dd HH:mm:ss timestamp, then " -- " and the
            // message.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d -- Logout: Send_to_VALRIVIA$", File.ReadAllLines(Mod_Sso_Log)[0]);
        }
    }
}
