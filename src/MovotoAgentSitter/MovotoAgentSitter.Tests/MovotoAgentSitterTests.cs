using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MovotoAgentSitter
{
    // Runs the program's code against the stand-ins of stubs/StandIns. The tests stay in this one class, so they run
    // one after another: only one SQL Server stand-in at a time can answer on UDP 1434.
    public class MovotoAgentSitterTests : IDisposable
    {
        const string SiteProxy = "http://127.0.0.1:18088";

        /// <summary>
        /// Every process Start launched; Dispose kills each one with its child processes.
        /// </summary>
        List<Process> processes = new List<Process>();
        /// <summary>
        /// The program's build output: its working directory when started, and where the \current\
        /// files are written and cleared.
        /// </summary>
        string programFolder = Built("../MovotoAgentSitter");

        // Address, price, agent name, agent summary (start), status, sold_on, image, buyer agent and office,
        // seller agent and office of each agent's first listing; null: the attribute is not stored.
        Dictionary<string, Dictionary<int, string>> firstListings = new Dictionary<string, Dictionary<int, string>>
        {
            ["http://www.movoto.com/reno-nv/12-main-st-reno-nv-89501-100_1234567.htm"] = new Dictionary<int, string>
            {
                [2] = "12 Main St", [8] = "$350,000", [23] = "Jane Doe", [5216] = "License #: S.0012345<br/>Languages: English, Spanish",
                [1] = "for sale", [5221] = null, [78] = "http://img.movoto.com/agents/jane-doe.jpg", [55] = null, [597] = null
            },
            ["http://www.movoto.com/las-vegas-nv/9-palm-dr-las-vegas-nv-89101-102_2233445.htm"] = new Dictionary<int, string>
            {
                [2] = "9 Palm Dr", [8] = "$199,000", [23] = "John Roe", [5216] = "License #: S.0067890<br/>Experience: 3 years<br/>",
                [1] = "sold", [5221] = "03/15/2013", [78] = null, [55] = null, [597] = "John Roe", [598] = "Roe Homes"
            },
            ["http://www.movoto.com/carson-city-nv/14-elm-st-carson-city-nv-89701-104_4455667.htm"] = new Dictionary<int, string>
            {
                [2] = "14 Elm St", [8] = "$305,000", [23] = "Mary Major", [5216] = "Languages: English<br/>",
                [1] = "withdrawn", [5221] = null, [78] = "http://img.movoto.com/agents/mary-major.jpg", [55] = "Mary Major", [58] = "Major Realty", [597] = null
            }
        };

        [Fact]
        public void CrawlStoresTheFirstListingOfEachAgentThenMarksItSeenBefore()
        {
            // Each call creates a new database file, so every test begins from the schema alone.
            StartStandIns();
            ClearCurrentFolder();
            // An empty az-1.xml.gz under the \current\ name that ClearCurrentFolder deletes; the
            // test later expects the program to report "skipped working: az-1.xml.gz".
            File.WriteAllText(Path.Combine(programFolder, "\\current\\az-1.xml.gz"), "");
            var program = Start("MovotoAgentSitter.dll", programFolder);
            var output = new List<string>();
            // The handler runs on another thread, hence the lock; the null Data that marks the end
            // of output is added as well.
            program.OutputDataReceived += (sender, line) => { lock (output) output.Add(line.Data); };
            program.BeginOutputReadLine();

            // Reads every half second for up to three minutes and returns the last list even if it
            // is not empty, so Assert.Empty shows what was still missing.
            var problems = WaitFor(FirstListingProblems, p => p.Count == 0, TimeSpan.FromMinutes(3));
            program.Kill(true);
            Assert.Empty(problems);
            var ignored = Query("select url from jobs where url like '%1-test-way%' or url like '%5-ruby-rd%' or url like '%8-cactus-ln%'");
            Assert.Empty(ignored.Rows);
            lock (output)
            {
                Assert.Contains("Skipped: no-heading-1005.html", output);
                Assert.Contains("skipped working: az-1.xml.gz", output);
            }
        }

        [Fact]
        public void FailingStatementIsLoggedOnItsTenthTryThenThrown()
        {
            StartStandIns();
            Query("create table tries (n int); create table triesWhenLogged (n int); " +
                "create trigger logged after insert on eventlog begin insert into triesWhenLogged select count(*) from tries; end");
            var statement = Task.Run(() => Program.ExecuteSQL("insert into tries values (1); insert into later values (1)"));
            // A faulted task makes Wait throw an AggregateException, which ThrowsAny accepts; if
            // the minute runs out, Wait returns false without throwing and the assertion fails.
            Assert.ThrowsAny<Exception>(() => statement.Wait(TimeSpan.FromMinutes(1)));

            var events = Query("select [event] from eventlog");
            Assert.Single(events.Rows);
            Assert.StartsWith("err: ", (string)events.Rows[0]["event"]);
            Assert.Contains("insert into later values (1)", (string)events.Rows[0]["event"]);
            Assert.Equal(10L, Query("select n from triesWhenLogged").Rows[0]["n"]);
            Assert.Equal(10L, Query("select count(*) from tries").Rows[0][0]);

            // A query that keeps failing in an agent's thread is logged, given up and leaves the program running.
            Query("drop table jobs");
            var agent = Task.Run(() => Program.slowinsert(new System.Text.StringBuilder(
                "agent name:\tJane Doe\r\n=== start listing ===\r\nurl:\tx.htm\r\nprice:\t1\r\nstatus:\tActive\r\n=== end listing ===\r\n")));
            // slowinsert must return within the minute, giving up instead of throwing or hanging.
            Assert.True(agent.Wait(TimeSpan.FromMinutes(1)));
            Assert.Contains("select top 1 * from jobs", (string)Query("select [event] from eventlog order by id desc").Rows[0]["event"]);
        }

        /// <summary>
        /// Returns one message per mismatch, and an empty list once every expected first listing is
        /// right.
        /// </summary>
        List<string> FirstListingProblems()
        {
            var problems = new List<string>();
            foreach (var listing in firstListings)
            {
                var jobs = Query("select id from jobs where state=1 and url='" + listing.Key + "' order by id");
                if (jobs.Rows.Count == 0)
                {
                    problems.Add("no new job for " + listing.Key);
                    continue;
                }
                // attributetypeid arrives as long, hence the double cast; a repeated attribute
                // type makes ToDictionary throw, and that exception ends WaitFor and fails the
                // test.
                var stored = Query("select attributetypeid, value from jobsattributesvalues where jobid=" + jobs.Rows[0]["id"]).Rows.Cast<DataRow>()
                    .ToDictionary(r => (int)(long)r["attributetypeid"], r => (string)r["value"]);
                foreach (var attribute in listing.Value)
                {
                    string value;
                    bool found = stored.TryGetValue(attribute.Key, out value);
                    // Expected null means the attribute must be absent; otherwise it must be
                    // present and start with the expected text. For example, "Languages:
                    // English<br/>" passes for a stored "Languages: English<br/>Spanish". A
                    // missing value prints as empty.
                    if (attribute.Value == null ? found : !found || !value.StartsWith(attribute.Value))
                    {
                        problems.Add(listing.Key + " attribute " + attribute.Key + ": " + value);
                    }
                }
                // The URL must also have a state-3 job that an entity points at through both
                // bestURLID and url.
                var seenBefore = Query("select j.id from jobs j join entities e on e.bestURLID=j.id and e.url=j.url where j.state=3 and j.url='" + listing.Key + "'");
                if (seenBefore.Rows.Count == 0) problems.Add("no entity points at a state-3 job for " + listing.Key);
            }
            return problems;
        }

        void StartStandIns()
        {
            var database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var standIns = Start("StandIns.dll " + database, Built("../../../stubs/StandIns"));
            Assert.StartsWith("SQL Server stand-in", standIns.StandardOutput.ReadLine());
        }

        Process Start(string arguments, string folder)
        {
            var process = new Process();
            process.StartInfo = new ProcessStartInfo("dotnet", arguments) { WorkingDirectory = folder, RedirectStandardOutput = true };
            process.StartInfo.Environment["http_proxy"] = SiteProxy;
            process.Start();
            processes.Add(process);
            return process;
        }

        static DataTable Query(string sql)
        {
            // Run on a task so that a stalled query fails the test with its SQL text instead of
            // blocking it.
            var query = Task.Run(() => Program.GetDataTable(sql));
            Assert.True(query.Wait(TimeSpan.FromMinutes(1)), "no answer to " + sql);
            return query.Result;
        }

        static T WaitFor<T>(Func<T> read, Func<T, bool> done, TimeSpan limit)
        {
            var deadline = DateTime.Now + limit;
            var value = read();
            while (!done(value) && DateTime.Now < deadline)
            {
                Thread.Sleep(500);
                value = read();
            }
            return value;
        }

        // A project's build output beside this one's: <project>/bin/<configuration>/<framework>/
        static string Built(string project)
        {
            var output = new DirectoryInfo(AppContext.BaseDirectory);
            // For example, "../MovotoAgentSitter" resolves from <tests>/bin/Debug/<framework>/ to
            // <tests>/../MovotoAgentSitter/bin/Debug/<framework>/, with a trailing slash.
            return Path.GetFullPath(Path.Combine(output.FullName, "../../..", project, "bin", output.Parent.Name, output.Name)) + "/";
        }

        void ClearCurrentFolder()
        {
            // Matches only names that begin with "\current\", the form written by the crawl test.
            foreach (var file in Directory.GetFiles(programFolder).Where(f => Path.GetFileName(f).StartsWith("\\current\\")))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// xUnit disposes the class instance after each test, so nothing started by one test
        /// outlives it.
        /// </summary>
        public void Dispose()
        {
            foreach (var process in processes)
            {
                process.Kill(true);
                process.Dispose();
            }
            ClearCurrentFolder();
        }
    }
}
