// Starts the stand-ins of the two servers that MovotoAgentSitter talks to: SQL Server (SqlServerStandIn)
// and www.movoto.com (MovotoSiteStandIn). Usage: StandIns [database file] [site folder]
using System;
using System.IO;
using System.Threading;

namespace MovotoAgentSitter
{
    class StandIns
    {
        static void Main(string[] args)
        {
            var databaseFile = args.Length > 0 ? args[0] : "GCrawlerProduction.db";
            var siteFolder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "site");
            var sqlServer = new SqlServerStandIn(databaseFile, Path.Combine(AppContext.BaseDirectory, "schema.sql"));
            var site = new MovotoSiteStandIn(siteFolder);
            new Thread(sqlServer.Serve) { IsBackground = true }.Start();
            Console.WriteLine("SQL Server stand-in: .\\MSSQLSERVER2012 on tcp port " + sqlServer.Port + ", database " + Path.GetFullPath(databaseFile));
            Console.WriteLine("www.movoto.com stand-in: http_proxy=http://127.0.0.1:" + MovotoSiteStandIn.Port + ", site " + siteFolder);
            site.Serve();
        }
    }
}
