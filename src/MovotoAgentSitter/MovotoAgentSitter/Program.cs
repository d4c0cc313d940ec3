/*
 * Crawls an agents sitemap index, downloads each gzipped sub-sitemap it lists, scrapes every agent
 * page those list, and stores the agent profile and property listings in SQL Server job, entity
 * and attribute tables. Main reruns GetAllAgentPagesFromSitemap forever, and that method hands
 * each agent URL to GetAgentPage. GetAgentPage turns the page into a line-based text record in a
 * StringBuilder, then starts a thread running slowinsert, which passes the record to
 * ProcessAgentData. ProcessAgentData parses the record back into dictionaries and writes rows
 * through GetDataTable, ExecuteSQL and AddJEV, which all build their connections from
 * connectionString.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Net.Security;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace MovotoAgentSitter
{
    /// <summary>
    /// Keeps all state in statics. The only field is connectionString, which every worker thread
    /// reads; each thread gets its own StringBuilder record.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Every GetDataTable and ExecuteSQL attempt, and every eventlog write they make after a
        /// final failure, opens a new connection from this string.
        /// </summary>
        static string connectionString = "Data Source=.\\MSSQLSERVER2012;Initial Catalog=GCrawlerProduction;Persist Security Info=True;User ID=sa;Password=<password>";

        /// <summary>
        /// Runs crawl passes with no exit condition, so the process runs until it is killed.
        /// </summary>
        private static void Main(string[] args)
        {
            while (true)
            {

                // Any exception that escapes a pass, such as a failed sitemap download or a parse
                // error outside the per-agent try, is discarded. The next pass then starts at once
                // with no delay.
                try
                {
                    GetAllAgentPagesFromSitemap();
                }
                catch (Exception ex)
                {

                }

            }

        }

        /// <summary>
        /// Writes one attribute value for a job. It reads l[skey], updates the matching row found
        /// in the tdc snapshot or inserts a new row, and does nothing if the key is missing or the
        /// value is blank.
        /// </summary>
        private static void AddJEV(System.Data.DataTable tdc, int attributetypeid, Dictionary<string, string> l, string skey, string jobid)
        {
            if (!l.ContainsKey(skey)) return;
            var val = l[skey];
            // Treats a value as blank when it holds nothing but double quotes, backslashes, single
            // quotes and spaces. For example, a value made of two quotes and a space is skipped
            // and no row is written.
            if (val.Replace("\"", "").Replace("\\", "").Replace("'", "").Replace(" ", "") == "") return;
            // tdc is a DataTable filter expression over the rows read once by the caller. Rows
            // this method inserts never appear in it, so a second call with the same
            // attributetypeid inserts again instead of updating.
            var rs = tdc.Select("attributetypeid=" + attributetypeid);
            if (rs.Count() > 0)
            {
                // Only the first matching row is updated, and its datecreated is reset to the
                // server time. Single quotes are doubled so the value stays inside the SQL string
                // literal.
                ExecuteSQL("update jobsattributesvalues set value='" + val.Replace("'", "''") + "',datecreated=getdate() where id=" + rs[0]["id"]);
            }
            else
            {
                ExecuteSQL("insert into jobsattributesvalues (attributetypeid,jobid,value) values(" + attributetypeid + "," + jobid + ",'" + val.Replace("'", "''") + "')");

            }
        }

        /// <summary>
        /// Runs a query and returns its rows as a DataTable. A failed attempt is retried
        /// immediately, with no delay, for up to ten attempts in all.
        /// </summary>
        public static System.Data.DataTable GetDataTable(string sql)
        {
            // trys counts 9, 8, …, 0, which gives ten attempts. The loop has no exit condition of
            // its own and ends only by return or by the throw when trys reaches 0.
            for (var trys = 9; ; trys--)
            {
                // Recreated on every attempt, so the exception thrown at the end is always one
                // from the last attempt.
                System.Exception err = new Exception("none");
                try
                {
                    using (SqlConnection con = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmd = new SqlCommand(sql, con))
                        {
                            try
                            {
                                con.Open();
                                cmd.CommandTimeout = 120;
                                using (SqlDataReader sda = cmd.ExecuteReader())
                                {
                                    System.Data.DataTable dt = new System.Data.DataTable();
                                    // Load reads the whole result before the reader and the
                                    // connection are disposed. Batches like "insert …; select
                                    // @@identity" therefore return their identity value as row 0,
                                    // column 0.
                                    dt.Load(sda);
                                    con.Close();
                                    return dt;
                                }
                            }
                            catch (Exception e)
                            {
                                err = e;
                                // Only the tenth failure is logged. The message joins the error
                                // text, the SQL and the stack trace, and is stored with an "err: "
                                // prefix.
                                if (trys == 0)
                                {
                                    var message = e.Message + "\r\n" + sql + "\r\n" + e.StackTrace;
                                    using (SqlConnection cong = new SqlConnection(connectionString))
                                    {

                                        // Quotes in the message are doubled so that SQL text
                                        // holding apostrophes can still be logged.
                                        using (SqlCommand cmdg = new SqlCommand("insert into eventlog ([event]) values('err: " + message.Replace("'", "''") + "')", cong))
                                        {
                                            cong.Open();
                                            cmdg.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
                catch (Exception exh)
                {
                    // Reached when building the connection or writing the eventlog row fails. An
                    // eventlog failure on the last attempt replaces the original error as the one
                    // thrown.
                    err = exh;
                }
                if (trys == 0) throw err;

            }
        }

        /// <summary>
        /// Executes a statement with no result, using the same ten-attempt retry and final eventlog
        /// logging as GetDataTable. It returns after the first success.
        /// </summary>
        public static void ExecuteSQL(string sql)
        {
            for (var trys = 9; ; trys--)
            {
                System.Exception err = new Exception("none");
                try
                {
                    using (SqlConnection con = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmd = new SqlCommand(sql, con))
                        {
                            try
                            {
                                cmd.CommandTimeout = 120;
                                con.Open();

                                cmd.ExecuteNonQuery();
                                return;
                            }
                            catch (Exception e)
                            {
                                err = e;
                                if (trys == 0)
                                {
                                    var message = e.Message + "\r\n" + sql + "\r\n" + e.StackTrace;
                                    using (SqlConnection cong = new SqlConnection(connectionString))
                                    {
                                        using (SqlCommand cmdg = new SqlCommand("insert into eventlog ([event]) values('err: " + message.Replace("'", "''") + "')", cong))
                                        {
                                            cong.Open();
                                            cmdg.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exh)
                {
                    err = exh;
                }
                if (trys == 0) throw err;

            }

        }

        /// <summary>
        /// Decompresses a gzip file next to itself, under the same name without its last extension.
        /// </summary>
        public static void Decompress(FileInfo fileToDecompress)
        {
            using (FileStream originalFileStream = fileToDecompress.OpenRead())
            {
                string currentFileName = fileToDecompress.FullName;
                // For example, ".../current/ca-1.xml.gz" becomes ".../current/ca-1.xml".
                // GetAllAgentPagesFromSitemap depends on this when it rebuilds the name with
                // Replace(".gz", "").
                string newFileName = currentFileName.Remove(currentFileName.Length - fileToDecompress.Extension.Length);

                // File.Create overwrites any existing file with that name.
                using (FileStream decompressedFileStream = File.Create(newFileName))
                {
                    using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                    {
                        decompressionStream.CopyTo(decompressedFileStream);
                        Console.WriteLine("Decompressed: {0}", fileToDecompress.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the sitemap index, then each gzipped sub-sitemap, and scrapes each agent page
        /// listed. A sub-sitemap's files are removed only after all its agents have been tried.
        /// </summary>
        private static void GetAllAgentPagesFromSitemap()
        {
            string r = new CGWebClient().DownloadString("http://www.movoto.com/agents/sitemap.xml");
            // Splitting on "<loc>" leaves the XML before the first entry as piece 0. Each later
            // piece starts with a URL followed by "</loc>".
            var resp = r.Split(new[] { "<loc>" }, StringSplitOptions.RemoveEmptyEntries);
            int count = 0;
            foreach (string st in resp)
            {
                // Counted for every piece, including the header piece, so that count/resp.Count()
                // works as a progress fraction.
                count++;
                string st1 = st.Split(new[] { "</loc>" }, StringSplitOptions.RemoveEmptyEntries)[0];
                // Drops the header piece and any piece whose text before "</loc>" is not a URL.
                if (st1.StartsWith("http"))
                {
                    // A sub-sitemap whose .gz file is still in the current folder is skipped.
                    // Because the deletes below run only after a full pass, a file left behind by
                    // a pass that stopped early makes every later pass skip that sub-sitemap.
                    if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\current\\" + st1.Substring(st1.LastIndexOf('/') + 1)))
                    {
                        Console.WriteLine("skipped working: " + st1.Substring(st1.LastIndexOf('/') + 1));
                    }
                    else
                    {
                        // Downloads into the application's "current" folder under the URL's last
                        // path segment, then unzips it beside itself.
                        new CGWebClient().DownloadFile(st1, AppDomain.CurrentDomain.BaseDirectory + "\\current\\" + st1.Substring(st1.LastIndexOf('/') + 1));
                        Decompress(new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "\\current\\" + st1.Substring(st1.LastIndexOf('/') + 1)));
                        var agz = System.IO.File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\current\\" + st1.Substring(st1.LastIndexOf('/') + 1).Replace(".gz", ""));
                        var x = agz.Split(new[] { "<loc>" }, StringSplitOptions.RemoveEmptyEntries);
                        int o = 0;
                        foreach (string agsub in x)
                        {
                            // For this one sub-sitemap only, the first 1704 pieces (the header
                            // piece counts as one) are passed over without fetching. Every other
                            // sub-sitemap is processed from the start.
                            if ((o < 1704) && (st1 == "http://www.movoto.com/agents/ca-1.xml.gz"))
                            {
                                o++;
                                continue;
                            }
                            else
                            {
                                string actual = agsub.Split(new string[] { "</loc>" }, StringSplitOptions.RemoveEmptyEntries)[0];
                                if (actual.StartsWith("http"))
                                {
                                    o++;
                                    Console.WriteLine("=========================================================");
                                    Console.WriteLine(st1);
                                    Console.WriteLine("=========================================================");
                                    // Prints progress as whole percentages. For example, with
                                    // count 3 of 12 index pieces and o 50 of 200 entries, it shows
                                    // "25 / 25% " followed by the URL.
                                    Console.WriteLine((count * 100 / resp.Count()) + " / " + (o * 100 / x.Count()) + "% " + actual);
                                    // A failure on one agent page is printed and the loop moves on
                                    // to the next entry.
                                    try
                                    {
                                        GetAgentPage(actual);
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("!! EXP: " + ex.Message);
                                    }
                                }
                            }
                        }
                        // Removes both the downloaded .gz file and its decompressed copy, so the
                        // check above will fetch this sub-sitemap again on a later pass.
                        System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\current\\" + st1.Substring(st1.LastIndexOf('/') + 1));
                        System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\current\\" + st1.Substring(st1.LastIndexOf('/') + 1).Replace(".gz", ""));
                    }
                }
            }
        }


        /// <summary>
        /// Downloads one agent page, scrapes the profile, reviews and listings with regular
        /// expressions into a text record, and starts a thread to store that record. Any regex that
        /// fails to match makes a Captures[0] lookup throw, and the caller catches it.
        /// </summary>
        private static void GetAgentPage(string agenturl)
        {
            // URLs containing "-test-" are ignored.
            if (agenturl.Contains("-test-")) return;
            StringBuilder sb = new StringBuilder();
            // Turning CRLF pairs into spaces lets the "." in the later patterns run across what
            // were separate lines.
            var s1 = new CGWebClient().DownloadString(agenturl).Replace("\r\n", " ");
            // The page name is the text after "realestateagent/". A URL without that marker throws
            // here.
            var agentpagename = agenturl.Split(new string[] { "realestateagent/" }, StringSplitOptions.None)[1];
            // A page with no h1 heading is reported and skipped.
            if (!System.Text.RegularExpressions.Regex.IsMatch(s1, "<h1>([^<]+)</h1>"))
            {
                Console.WriteLine("Skipped: " + agentpagename);
            }
            else
            {
                Dictionary<string, string> profileRows = new Dictionary<string, string>();
                Dictionary<string, string> agentInfo = new Dictionary<string, string>();
                agentInfo.Add("Name:", agentpagename);
                var agentname = System.Text.RegularExpressions.Regex.Match(s1, "<h1>([^<]+)</h1>").Groups[1].Captures[0].Value;
                agentInfo.Add("Agent Name:", agentname);
                // Looks for the img tag whose alt text is the agent name. Parentheses in the name
                // are escaped so a name like "Jo (JJ) Lee" matches literally.
                var agentimage = System.Text.RegularExpressions.Regex.Match(s1, "<img src=\"([^\"]+)\" [^a]+ alt=\"" + agentname.Replace("(", "\\(").Replace(")", "\\)") + "\" />", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Captures[0].Value;
                // A placeholder image is not recorded, so no "Agent Image" line reaches the
                // record.
                if (!agentimage.Contains("agentimageplaceholder"))
                {
                    agentInfo.Add("Agent Image:", agentimage);
                    sb.Append("Agent Image:\t" + agentimage + "\r\n");
                }
                // Record lines are "label:" followed by three spaces or by a tab. ProcessAgentData
                // splits on exactly these separators, so any new line must use one of them.
                sb.Append("url:   " + agenturl + "\r\n");
                sb.Append("page name:   " + agentInfo["Name:"] + "\r\n");
                sb.Append("agent name:   " + agentInfo["Agent Name:"] + "\r\n");
                String office;
                String city;
                String state;
                // Expects the office name, a line break, then "city, state" after
                // class="mainInfo". A page without this block throws here.
                var office1 = System.Text.RegularExpressions.Regex.Match(s1, "class=\"mainInfo\">([^<]+)<br\\s?/>([^,]+),([^<]+)");
                office = office1.Groups[1].Captures[0].Value.Trim();
                city = office1.Groups[1].Captures[0].Value.Trim();
                state = office1.Groups[3].Captures[0].Value.Trim();
                // The state and city written to the record come from the first agent link of the
                // form agents/xx/…html on the page. Without such a link the page is only reported
                // as skipped.
                if (System.Text.RegularExpressions.Regex.IsMatch(s1, "http://www.movoto.com/agents/([^/]{2,2})/.+.html"))
                {
                    state = System.Text.RegularExpressions.Regex.Match(s1, "http://www.movoto.com/agents/([^/]{2,2})/.+.html").Groups[1].Captures[0].Value;
                    city = System.Text.RegularExpressions.Regex.Match(s1, "http://www.movoto.com/agents/[^/]{2,2}/([^/\\.]{2,}).+.html").Groups[1].Captures[0].Value;
                    sb.Append("office:   " + office + "\r\n");
                    sb.Append("agentcity:   " + city + "\r\n");
                    sb.Append("state:   " + state + "\r\n");
                    // Each profile label maps to the same pattern. It matches from the first
                    // "</td>" after the label through the end of that row and the start of the
                    // next one, which covers the label's value cell.
                    profileRows.Add("Experience:", @"</td>.+?</tr>.+?<tr>");
                    profileRows.Add("License #:", @"</td>.+?</tr>.+?<tr>");
                    profileRows.Add("Top Locations Served:", @"</td>.+?</tr>.+?<tr>");
                    profileRows.Add("Languages:", @"</td>.+?</tr>.+?<tr>");
                    profileRows.Add("About Me:", @"</td>.+?</tr>.+?<tr>");
                    profileRows.Add("Specialities:", @"</td>.+?</tr>.+?<tr>");
                    profileRows.Add("Interests:", @"</td>.+?</tr>.+?<tr>");
                    profileRows.Add("Certifications/Awards:", @"</td>.+?</tr>.+?<tr>");
                    profileRows.Add("MLS Association:", @"</td>.+?</tr>.+?<tr>");
                    profileRows.Add("State License Info:", @"</td>.+?</tr>.+?<tr>");
                    profileRows.Add("Website:", @"</td>.+?</tr>.+?<tr>");
                    profileRows.Add("Blog:", @"</td>.+?</tr>.+?<tr>");
                    foreach (var item in profileRows)
                    {
                        // The key is used as a regex. A failed Match has Index 0, so start > 0
                        // means the label was found, and a label at the very start of the page
                        // would be treated as absent.
                        var c = System.Text.RegularExpressions.Regex.Match(s1, item.Key);
                        var start = c.Index;
                        if (start > 0)
                        {
                            var nextcol = System.Text.RegularExpressions.Regex.Match(s1.Substring(start), item.Value);
                            if (nextcol.Index > 0)
                            {

                                var rows = System.Text.RegularExpressions.Regex.Match(s1.Substring(start), item.Value).Value;
                                // Removing whitespace between tags keeps indentation from being
                                // collected as text below.
                                rows = System.Text.RegularExpressions.Regex.Replace(rows, @">\s+<", "><");
                                // Collects each run of text between tags, such as the value cell's
                                // contents.
                                System.Text.RegularExpressions.MatchCollection m2 = System.Text.RegularExpressions.Regex.Matches(rows, @"(?<=^|>)[^><]+?(?=<|$)", System.Text.RegularExpressions.RegexOptions.None);
                                string val = "";
                                foreach (System.Text.RegularExpressions.Match match in m2)
                                {
                                    var val1 = match.Value.Trim();
                                    // Skips link text, lone dashes, commas and runs that are empty
                                    // once non-breaking spaces are removed.
                                    if (
                                        (val1.Contains("Connect with Realtor")) ||
                                        (val1.Replace("&nbsp;", "").Trim() == "-") || 
                                        (val1.Replace("&nbsp;", "").Trim() == "")
                                        ) continue;
                                    if (val1.Replace("&nbsp;", "").Trim() == ",") continue;
                                   
                                    val1 = val1.Replace("&nbsp;", " ");
                                    if ((item.Key == "Website") || (item.Key == "Blog")) val1 = val1.Replace("&nbsp;", "").Trim();
                                    val = val + val1 + " ";
                                    // Location pieces are joined with commas. For example,
                                    // "Austin" and "Round Rock" give "Austin , Round Rock , ",
                                    // which the trims below turn into "Austin , Round Rock".
                                    if (item.Key == "Top Locations Served:") val += ", ";
                                    if (item.Key == "State License Info:")
                                    {
                                        // Pieces that do not end in ":" are treated as values and
                                        // followed by a break, so each licence label and its value
                                        // share one line.
                                        if (!(val1.Replace("&nbsp;", "").Trim().EndsWith(":"))) val += "\t<br/>";
                                    }
                                }
                                // Labels whose collected text is empty after trimming add no
                                // record line.
                                if (val.Trim().Trim(',').Trim() != "")
                                {
                                    agentInfo.Add(item.Key, val.Trim().Trim(',').Trim());
                                    sb.Append(item.Key + "\t" + val.Trim().Trim(',').Trim() + "\r\n");
                                }
                            }
                        }
                    }
                    string reviews = "";

                    // Reviews are parsed only when the page has review list items.
                    if (s1.Contains("\"reviewListItem\""))
                    {
                        // [^\xFF]+? skips lazily across any text, newlines included. The groups
                        // capture the date, a single-digit rating, the review text and the service
                        // text.
                        var reviewpattern = @"""reviewDate"">([^<]+)<[^\xFF]+?reviewRateM(\d)[^\xFF]+?reviewContent"">([^<]+)<[^\xFF]+?reviewService"">([^<]+)";
                        System.Text.RegularExpressions.MatchCollection m2 = System.Text.RegularExpressions.Regex.Matches(s1, reviewpattern, System.Text.RegularExpressions.RegexOptions.None);
                        string val = "";
                        if (m2.Count > 0)
                        {
                            reviews += "<span class=\"reviews\">";
                            foreach (System.Text.RegularExpressions.Match match in m2)
                            {
                                var reviewdate = match.Groups[1].Captures[0].Value;
                                var reviewrank = match.Groups[2].Captures[0].Value;
                                var reviewtext = match.Groups[3].Captures[0].Value;
                                var reviewsignature = match.Groups[4].Captures[0].Value;
                                // The rating becomes part of a class name. For example, rating 4
                                // gives class "reviewrank4".
                                reviews += "<span class=\"review\"><span class=\"reviewdate\">" + reviewdate.Replace("\r\n", "<br/>") + "</span><span class=\"reviewrank" + reviewrank.Replace("\r\n", "<br/>") + "\"></span><span class=\"reviewtext\">" + reviewtext.Replace("\r\n", "<br/>") + "</span><span class=\"reviewsign\">" + reviewsignature.Replace("\r\n", "<br/>") + "</span></span>";
                            }
                            reviews += "</span>";
                            // Written as a single "reviews:\t" line so that ProcessAgentData reads
                            // the whole HTML block back as the "reviews" value.
                            sb.Append("reviews:\t" + reviews.Replace("\r\n", "<br/") + "\r\n");
                        }
                    }
                    // Splits the page at each listing's script marker. A page with N markers gives
                    // N+1 pieces.
                    var listings = s1.Split(new string[] { "houseData = new Object();" }, StringSplitOptions.RemoveEmptyEntries);

                    // With exactly two pieces the method returns here, so nothing is printed and
                    // no storage thread is started.
                    if (listings.Length == 2) return;
                    foreach (var list in listings)
                    {
                        // Only pieces whose trimmed text begins with "if(-" are parsed as
                        // listings.
                        if (!list.Trim().StartsWith("if(-")) continue;
                        try
                        {
                            // The start marker is appended before parsing. If parsing throws, only
                            // this bare marker remains, and ProcessAgentData discards it when the
                            // next start marker arrives.
                            sb.Append("=== start listing ===\r\n");


                            var key = System.Text.RegularExpressions.Regex.Match(list, "houseData.igenKey = '([^']+)").Groups[1].Captures[0].Value;
                            // RightToLeft takes the last typeText and statusText assignment in the
                            // piece.
                            var type = System.Text.RegularExpressions.Regex.Match(list, " typeText = '([^']+)", System.Text.RegularExpressions.RegexOptions.RightToLeft).Groups[1].Captures[0].Value;
                            var status = System.Text.RegularExpressions.Regex.Match(list, "statusText = \"([^\"]+)", System.Text.RegularExpressions.RegexOptions.RightToLeft).Groups[1].Captures[0].Value;


                            var lon = System.Text.RegularExpressions.Regex.Match(list, "houseData.longitude = ([^;]+)").Groups[1].Captures[0].Value;
                            var lat = System.Text.RegularExpressions.Regex.Match(list, "houseData.latitude = ([^;]+)").Groups[1].Captures[0].Value;
                            var price = System.Text.RegularExpressions.Regex.Match(list, "var price = '([^']+)").Groups[1].Captures[0].Value;
                            // The popup call supplies, in order, the address, the listing path,
                            // the thumbnail, beds and baths.
                            var add1 = System.Text.RegularExpressions.Regex.Match(list, "createPopupHTML\\(\"([^\"]+)\", appUrl \\+ \"([^\"]+)\", \"([^\"]+)\",typeText, price, statusText, \"([^\"]+)\", \"([^\"]+)\"\\)");
                            var add = add1.Groups[1].Captures[0].Value;
                            var url = add1.Groups[2].Captures[0].Value;
                            // The MLS id is the text between the last "_" and the next ".". For
                            // example, "home_ABC123.html" gives "ABC123".
                            var mls = url.Substring(url.LastIndexOf('_') + 1).Split(new char[] { '.' })[0];
                            var thumb = add1.Groups[3].Captures[0].Value;
                            var beds = add1.Groups[4].Captures[0].Value;
                            var baths = add1.Groups[5].Captures[0].Value;

                            // Finds this listing's table row in the full page by its key, and
                            // keeps the text up to the row's "</tr>".
                            var rowdata = s1.Split(new string[] { "RowHouseInfo('" + key + "')" }, StringSplitOptions.None)[1].Split(new string[] { "</tr>" }, StringSplitOptions.None)[0];
                            var cells = System.Text.RegularExpressions.Regex.Matches(rowdata, "<td[^>]{0,}>([^<]{0,})</td>");
                            // Only cells with no nested tags are matched. The first, third and
                            // fifth such cells are read as city, date and square footage.
                            var city1 = cells[0].Groups[1].Captures[0].Value;
                            var date = cells[2].Groups[1].Captures[0].Value;
                            var sqft = cells[4].Groups[1].Captures[0].Value;


                            sb.Append("key:   " + key + "\r\n");
                            sb.Append("type:   " + type + "\r\n");
                            sb.Append("status:   " + status + "\r\n");

                            sb.Append("longitude:   " + lon + "\r\n");
                            sb.Append("latitude:   " + lat + "\r\n");
                            sb.Append("price:   " + price + "\r\n");
                            sb.Append("address:   " + add + "\r\n");
                            sb.Append("url:   " + url + "\r\n");
                            sb.Append("mls:   " + mls + "\r\n");
                            sb.Append("thumb:   " + thumb + "\r\n");
                            sb.Append("beds:   " + beds + "\r\n");
                            sb.Append("baths:   " + baths + "\r\n");
                            sb.Append("city:   " + city1 + "\r\n");
                            sb.Append("date:   " + date + "\r\n");
                            sb.Append("sqft:   " + sqft + "\r\n");
                            sb.Append("=== end listing ===\r\n");

                        }
                        catch (Exception exe)
                        {
                            Console.WriteLine(exe.Message);
                        }
                    }//per list


                    // Prints the number of homes as pieces minus two.
                    Console.WriteLine(agentpagename + "\t" + state + "\\" + city + "\t" + (listings.Count() - 2) + " homes " + (agentimage.Contains("agentimageplaceholder") ? "\t no image" : "HAD IMAGE"));
                    try
                    {
                        // Storage runs on its own thread so the crawl can go on at once. Several
                        // of these threads can run at the same time, each with its own
                        // StringBuilder.
                        Thread p = new Thread(new ParameterizedThreadStart(slowinsert));
                        p.Start(sb);
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("!! EXP at ProcessAgentData: " + exc.Message);
                    }
                }
                else
                {
                    Console.WriteLine("Skipped: " + agentpagename);
                }

            }

        }

        /// <summary>
        /// Parses the text record from GetAgentPage into agent fields and per-listing dictionaries,
        /// then writes a job, an entity link and attribute values for each listing. It pauses ten
        /// minutes after the first listing.
        /// </summary>
        private static void ProcessAgentData(StringBuilder sb)
        {
            Dictionary<string, string> lda = new Dictionary<string, string>();
            string s = sb.ToString();
            // The split keeps empty pieces, so the empty text after the final CRLF arrives as a
            // line. It has no separator and is ignored below.
            string[] lines = s.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            bool on = false;
            Dictionary<string, string> li = new Dictionary<string, string>();
            List<Dictionary<string, string>> lod = new List<Dictionary<string, string>>();
            foreach (string item in lines)
            {
                // The end marker closes the current listing, and that dictionary is added to lod.
                if (item == "=== end listing ===")
                {
                    on = false;
                    lod.Add(li);
                }
                else if (item == "=== start listing ===")
                {
                    li = new Dictionary<string, string>();
                    on = true;
                }
                else
                {
                    if (!on)
                    {
                        // For example, "price:   450,000" gives key "price" and value "450,000". A
                        // line with no three-space separator is split on ":\t" instead.
                        var spl = item.Split(new string[] { ":   " }, StringSplitOptions.None);
                        if (spl.Length < 2) spl = item.Split(new string[] { ":\t" }, StringSplitOptions.None);
                        // Agent-level keys keep their first value. This matters because both the
                        // header and the listings write a "url" line.
                        if (!(lda.ContainsKey(spl[0])) && (spl.Length > 1)) lda.Add(spl[0], spl[1]);
                    }
                    else
                    {
                        var spl = item.Split(new string[] { ":   " }, StringSplitOptions.None);
                        if (spl.Length < 2) spl = item.Split(new string[] { ":\t" }, StringSplitOptions.None);
                        // Inside a listing, a repeated key makes Add throw, and so does a line
                        // with no separator. The exception ends this method, and slowinsert
                        // reports it.
                        li.Add(spl[0], spl[1]);
                    }
                }
            }
            // The record always has an "agent name" line, which GetAgentPage writes
            // unconditionally. Double spaces are collapsed before use.
            var agent_first_n_last = lda["agent name"].Replace("  ", " ").Trim();



            var reversedName = "zzz no single name match";
            if (agent_first_n_last.Contains(' '))
            {
                reversedName = agent_first_n_last.Split(' ')[1] + " " + agent_first_n_last.Split(' ')[0];
            }
            var st = "%" + reversedName.Replace(" ", "%") + "%";

            var qufind = "select * from arelloagents_bouild where name like '" + st.Replace("'", "''") + "'";
            var dtpeeplu = new System.Data.DataTable();


            // Counts listings in record order. The stored index is posOnPage - 1, so it is
            // zero-based.
            int posOnPage = 0;
            // Makes only the first listing of each record trigger the pause at the end of the
            // loop.
            bool doJob = true;
            foreach (var itemModelList in lod)
            {
                bool addSearch = false;
                int infoSourceId = -9;
                var itemCMURL = "http://www.movoto.com/" + itemModelList["url"];
                var listingPrice = itemModelList["price"];
                var listingStatus = itemModelList["status"];

                var addedJobId = "";
                string forEntityRow = "-99";

                int round = 0;
                // Finds the newest job for this listing URL with the fixed infosourceid of -9.
                var qu = "select top 1 * from jobs where url='" + itemCMURL.Replace("'", "''") + "' and infosourceid=" + infoSourceId + " order by id desc";
                var dt = GetDataTable(qu);

                // For example, "$1,250,000.00" becomes "1250000".
                listingPrice = listingPrice.Replace(",", "").Replace("$", "").Replace(".00", "").Trim();

                int p = 0;
                // Any price that is not a plain int becomes "0". This includes values too large
                // for int, such as "2500000000".
                if (!int.TryParse(listingPrice, out p))
                {
                    listingPrice = "0";
                }
                posOnPage++;
                // A new job row is inserted in both branches. It gets state 1 when no job existed
                // for this URL and state 3 when one did.
                if (dt.Rows.Count == 0)
                {
                    // The batch ends with "select @@identity" so that GetDataTable returns the new
                    // job id as row 0, column 0.
                    var dtnew = GetDataTable("insert into jobs (state,URL,projectID,infosourceid,round,page,indonpage,forentityid,price,listingstatus) values (1,'" + itemCMURL.Replace("'", "''") + "','7'," + infoSourceId + "," + round + ",1," + (posOnPage - 1) + ",'" + forEntityRow + "','" + listingPrice + "','" + listingStatus.Replace("'", "''") + "');select @@identity");

                    Console.WriteLine(DateTime.Now.Second + ": new $" + listingPrice + " - " + posOnPage + " - " + listingStatus);

                    addedJobId = dtnew.Rows[0][0].ToString();
                    addSearch = true;
                }
                else
                {
                    addedJobId = dt.Rows[0][0].ToString();



                    var dtnew = GetDataTable("insert into jobs (state,URL,projectID,infosourceid,round,page,indonpage,forentityid,price,listingstatus) values (3,'" + itemCMURL.Replace("'", "''") + "','7'," + infoSourceId + "," + round + ",1," + (posOnPage - 1) + ",'-99','" + listingPrice + "','" + listingStatus.Replace("'", "''") + "');select @@identity");
                    Console.WriteLine(DateTime.Now.Second + ": update $" + listingPrice + " - " + posOnPage + " - " + listingStatus);

                    addSearch = true;
                    addedJobId = dtnew.Rows[0][0].ToString();
                }

                bool addNewEntityDetail = true;

                if (addNewEntityDetail)
                {
                    // Links the new job to the entity for this URL, or creates that entity with
                    // the new job as its best URL.
                    var entitys = GetDataTable("select * from entities where url='" + itemCMURL.Replace("'", "''") + "'");
                    if (entitys.Rows.Count == 0)
                    {
                        try
                        {
                            // If this insert fails, the error is discarded and forEntityRow stays
                            // "-99".
                            var inserter = GetDataTable("insert into entities (url,bestURLID,state) values ('" + itemCMURL.Replace("'", "''") + "'," + addedJobId + ",1); select @@identity");
                            forEntityRow = inserter.Rows[0][0].ToString();
                        }
                        catch (Exception e)
                        {
                        }
                    }
                    else
                    {
                        forEntityRow = entitys.Rows[0]["id"].ToString();
                        // Refreshes price and status on the job the existing entity currently
                        // points to.
                        ExecuteSQL("update jobs set price='" + listingPrice.Replace("'", "''") + "',listingstatus='" + listingStatus.Replace("'", "''") + "' where id=" + entitys.Rows[0]["besturlid"].ToString());
                    }
                    ExecuteSQL("update jobs set forentityid='" + forEntityRow + "' where id=" + addedJobId);
                }

                // A snapshot of the new job's attribute rows. AddJEV updates rows found in it and
                // inserts the rest.
                var tdc = GetDataTable("select * from  JobsAttributesValues where jobid=" + addedJobId);


                // Listing blocks have no state line, so the state comes from the agent-level
                // record.
                if (!itemModelList.ContainsKey("state")) if (lda.ContainsKey("state")) itemModelList.Add("state", lda["state"]);
                itemModelList.Add("sourcesite", "movoto");
                AddJEV(tdc, 49, itemModelList, "sourcesite", addedJobId); //source site

                AddJEV(tdc, 117, itemModelList, "url", addedJobId); //url
                AddJEV(tdc, 2, itemModelList, "address", addedJobId); //address
                AddJEV(tdc, 3, itemModelList, "city", addedJobId); //CITY
                AddJEV(tdc, 4, itemModelList, "state", addedJobId); //STATE
                AddJEV(tdc, 5, itemModelList, "zip", addedJobId); //ZIP
                AddJEV(tdc, 6, itemModelList, "latitude", addedJobId); //latit
                AddJEV(tdc, 7, itemModelList, "longitude", addedJobId); //longit
                AddJEV(tdc, 8, itemModelList, "price", addedJobId); //price
                AddJEV(tdc, 11, itemModelList, "beds", addedJobId); //beds
                AddJEV(tdc, 12, itemModelList, "baths", addedJobId); //baths
                AddJEV(tdc, 27, itemModelList, "sqft", addedJobId); //sqft
                AddJEV(tdc, 82, itemModelList, "mls", addedJobId); //mls
                AddJEV(tdc, 16, itemModelList, "thumb", addedJobId); //thumb
                string status = "not for sale";
                // "Current Listings" means for sale. Represented Buyer or Seller records the
                // agent's role and maps Sold to sold and Inactive to withdrawn. Any other type or
                // status stays "not for sale".
                switch (itemModelList["type"])
                {
                    case "Current Listings":
                        status = "for sale";
                        break;
                    case "Represented Buyer":
                    case "Represented Seller":

                        itemModelList.Add("agent_part", itemModelList["type"]);
                        AddJEV(tdc, 5215, itemModelList, "agent_part", addedJobId);
                        switch (itemModelList["status"])
                        {
                            case "Sold":
                                // The sale date is the listing's row date, stored again under its
                                // own attribute.
                                itemModelList.Add("sold_on", itemModelList["date"]);
                                Console.WriteLine("sold_on " + itemModelList["date"]);
                                AddJEV(tdc, 5221, itemModelList, "sold_on", addedJobId);
                                status = "sold";
                                break;
                            case "Inactive":
                                status = "withdrawn";
                                break;
                        }
                        break;
                }
                // Overwrites the scraped status with the mapped one before it is stored.
                itemModelList["status"] = status;
                AddJEV(tdc, 1, itemModelList, "status", addedJobId); //status

                AddJEV(tdc, 96, itemModelList, "date", addedJobId); //date
                // Builds an HTML summary of the agent-level fields found in the record, with each
                // entry ending in a break.
                string notes = "";
                if (lda.ContainsKey("Languages")) notes += "Languages: " + lda["Languages"] + "<br/>";
                if (lda.ContainsKey("Certifications/Awards")) notes += "Certifications: " + lda["Certifications/Awards"] + "<br/>";
                if (lda.ContainsKey("MLS Association")) notes += "MLS Association: " + lda["MLS Association"] + "<br/>";
                if (lda.ContainsKey("Experience")) notes += "Experience: " + lda["Experience"] + "<br/>";

                if (lda.ContainsKey("Specialities")) notes += "Specialities: " + lda["Specialities"] + "<br/>";
                if (lda.ContainsKey("Interests")) notes += "Interests: " + lda["Interests"] + "<br/>";
                if (lda.ContainsKey("State License Info")) notes += "State License Info: <br/>" + lda["State License Info"] + "<br/>";


                // Agent-level values are copied into the listing dictionary under new keys so
                // AddJEV can read them. Add throws if a key is already present.
                if (lda.ContainsKey("agent name")) itemModelList.Add("agent_name", lda["agent name"]);
                if (lda.ContainsKey("office")) itemModelList.Add("agent_office", lda["office"]);
                if (lda.ContainsKey("License #")) itemModelList.Add("agent_licence", lda["License #"]);

                if (lda.ContainsKey("Top Locations Served")) itemModelList.Add("agent_locations", lda["Top Locations Served"]);
                if (lda.ContainsKey("Languages")) itemModelList.Add("agent_languages", lda["Languages"]);
                if (lda.ContainsKey("MLS Association")) itemModelList.Add("agent_mls_association", lda["MLS Association"]);
                if (lda.ContainsKey("State License Info")) itemModelList.Add("agent_state_licence_info", lda["State License Info"]);
                if (lda.ContainsKey("Experience")) itemModelList.Add("agent_experience", lda["Experience"]);
                if (lda.ContainsKey("About Me")) itemModelList.Add("agent_about_me", lda["About Me"]);
                if (lda.ContainsKey("Specialities")) itemModelList.Add("agent_specialities", lda["Specialities"]);
                if (lda.ContainsKey("Interests")) itemModelList.Add("agent_interests", lda["Interests"]);
                if (lda.ContainsKey("Website")) itemModelList.Add("agent_website", lda["Website"]);
                if (lda.ContainsKey("Blog")) itemModelList.Add("agent_blog", lda["Blog"]);
                if (lda.ContainsKey("Agent Image")) itemModelList.Add("agent_image", lda["Agent Image"]);

                AddJEV(tdc, 23, itemModelList, "agent_name", addedJobId);
                AddJEV(tdc, 25, itemModelList, "agent_office", addedJobId);
                AddJEV(tdc, 662, itemModelList, "agent_licence", addedJobId);
                AddJEV(tdc, 44, itemModelList, "agent_website", addedJobId);
                AddJEV(tdc, 78, itemModelList, "agent_image", addedJobId);
                AddJEV(tdc, 5206, itemModelList, "agent_locations", addedJobId);
                AddJEV(tdc, 5207, itemModelList, "agent_languages", addedJobId);
                AddJEV(tdc, 5208, itemModelList, "agent_blog", addedJobId);
                AddJEV(tdc, 5209, itemModelList, "agent_about_me", addedJobId);
                AddJEV(tdc, 5210, itemModelList, "agent_specialities", addedJobId);
                AddJEV(tdc, 5211, itemModelList, "agent_interests", addedJobId);
                AddJEV(tdc, 5212, itemModelList, "agent_state_licence_info", addedJobId);
                AddJEV(tdc, 5213, itemModelList, "agent_mls_association", addedJobId);
                AddJEV(tdc, 5214, itemModelList, "agent_experience", addedJobId);

                // The licence line is placed first and the reviews HTML last in the summary.
                if (lda.ContainsKey("License #")) notes = "License #: " + lda["License #"] + "<br/>" + notes;
                if (lda.ContainsKey("reviews")) notes += lda["reviews"];
                itemModelList.Add("agent_summary", notes);
                AddJEV(tdc, 5216, itemModelList, "agent_summary", addedJobId);
                // The agent name and office are also stored as buyer-side or seller-side fields,
                // depending on the listing type.
                if (itemModelList["type"] == "Represented Buyer")
                {
                    if (lda.ContainsKey("agent name")) itemModelList.Add("buyer_agent_name", lda["agent name"]);
                    if (lda.ContainsKey("office")) itemModelList.Add("buyer_agent_office", lda["office"]);

                    AddJEV(tdc, 55, itemModelList, "buyer_agent_name", addedJobId);
                    AddJEV(tdc, 58, itemModelList, "buyer_agent_office", addedJobId);
                }
                else if (itemModelList["type"] == "Represented Seller")
                {
                    if (lda.ContainsKey("agent name")) itemModelList.Add("seller_agent_name", lda["agent name"]);
                    if (lda.ContainsKey("office")) itemModelList.Add("seller_agent_office", lda["office"]);
                    AddJEV(tdc, 597, itemModelList, "seller_agent_name", addedJobId);
                    AddJEV(tdc, 598, itemModelList, "seller_agent_office", addedJobId);
                }

                if (addSearch)
                {

                    // Both branches above set addSearch, so every listing's entity is moved to
                    // state 3 and pointed at the newest job.
                    ExecuteSQL("update entities set state=3,besturlid=" + addedJobId + " where id=" + forEntityRow);

                }

                if (doJob)
                {
                    // 1000 * 60 * 1 * 10 ms is 600000 ms, a ten-minute pause on this thread after
                    // the first listing's writes. Later listings in the record are written without
                    // any pause.
                    Thread.Sleep(1000 * 60 * 1* 10);
                    doJob = false;

                }
            }//each itemModelList

        }

        /// <summary>
        /// Thread entry point. It receives the StringBuilder as an object and catches every
        /// exception from ProcessAgentData, because an unhandled exception on this thread would end
        /// the whole process.
        /// </summary>
        public static void slowinsert(object o)
        {
            var sb = (StringBuilder)o;
            try
            {
                ProcessAgentData(sb);
            }
            catch (Exception exc)
            {
                Console.WriteLine("!! EXP at ProcessAgentData: " + exc.Message);
            }
        }



    }//prog


}
