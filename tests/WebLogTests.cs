/*
 * xUnit makes a new instance for each test, so each test gets its own server. The constructor
 * finds a free loopback port and builds the real routes through Program.CreateServer, and Dispose
 * stops the server. Send and Get wrap one shared HttpClient. WriteLog places a day's log file,
 * while Entry and Cards build the expected log text and dashboard HTML. The dashboard test seeds
 * alpr.db directly and checks counts, order, placeholders and the 405 and 500 answers. The other
 * tests check log display, escaping, date fallback, session statistics and the 404 answer.
 */
using Microsoft.Data.Sqlite;
using ObdeNix.ALPR.WebServer;
using ObdeNix.WebServer.Core;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

namespace ObdeNix.ALPR.WebServer.Tests
{
    /// <summary>
    /// Runs the program's own routes on a free loopback port. The logs and alpr.db lie beside
    /// the test assembly, where the program looks for them.
    /// </summary>
    public class WebLogTests : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly FQHttpServer _server;
        private readonly string _baseUrl;

        public WebLogTests()
        {
            // Binding port 0 lets the system choose a free port, and the probe is stopped so that
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _baseUrl = "http://127.0.0.1:" + port;
            // HttpListener prefixes need a trailing slash. _baseUrl is kept without one so that
            // paths such as "/log" append directly.
            _server = Program.CreateServer(_baseUrl + "/");
            _server.Start();
        }

        public void Dispose()
        {
            // Closing the listener ends this server's Listen loop.
            _server.Stop();
        }

        private HttpResponseMessage Send(HttpMethod method, string path)
        {
            // The send is synchronous, and every request, GET included, carries an empty string
            // body.
            return Client.Send(new HttpRequestMessage(method, _baseUrl + path) { Content = new StringContent("") });
        }

        private string Get(string path)
        {
            HttpResponseMessage response = Send(HttpMethod.Get, path);
            // The test fails here unless the status is 200, so callers only receive the bodies of
            // successful responses.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private static string WriteLog(DateTime date, string text)
        {
            // For example, 2 January 2026 gives logs/02_01_2026/live_view_log.txt under the test
            // output folder, and any existing file for that day is overwritten.
            string filePath = Path.Combine(AppContext.BaseDirectory, "logs", date.ToString("dd_MM_yyyy"), "live_view_log.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, text);
            return filePath;
        }

        private static string Entry(string time, string message)
        {
            // Each entry is a header line with the time, then the message, then a blank line.
            return "TIME: " + time + " - FILE: Session.cs - LINE: 7\n" + message + "\n\n";
        }

        private static string Cards(int inCount, int outCount, int total)
        {
            // The three summary cards in page order, holding inCount, outCount and total, with the
            // labels as the page writes them.
            return "Xe vao hom nay</div><div class=\"value\">" + inCount + "</div>" +
                "</div><div class=\"card\"><div class=\"label\">Xe ra hom nay</div><div class=\"value\">" + outCount + "</div>" +
                "</div><div class=\"card\"><div class=\"label\">Tong giao dich</div><div class=\"value\">" + total + "</div>";
        }

        [Fact]
        public void DashboardCountsTodaysEntriesAndExits()
        {
            // The first request creates the Visits table when it is missing. A row that an earlier
            // run left may fail it, and the DELETE below clears such rows.
            Send(HttpMethod.Get, "/dashboard");
            // The seeded times are offsets from local midnight: today at 08:00, 09:00 and 10:00,
            // yesterday at 22:00, and two days ago.
            DateTime today = DateTime.Now.Date;
            string format = "yyyy-MM-dd HH:mm:ss";
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(AppContext.BaseDirectory, "alpr.db")))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // The five rows cover several cases. One vehicle enters and leaves today, and
                // another enters yesterday and leaves today. There is also an unread plate, a
                // vehicle still inside with an empty exit, and a visit held wholly two days ago.
                command.CommandText = "DELETE FROM Visits;" +
                    "INSERT INTO Visits (LicensePlate, NotFoundPlate, InTime, InCameraName, OutTime, OutCameraName, CustomerName) VALUES " +
                    "('30A11111', 0, @todayIn, 'Cam in', @todayOut, 'Cam out', 'Nguyen Van A'), " +
                    "('30A22222', 0, @yesterday, 'Cam in', @todayOut, 'Cam out', NULL), " +
                    "('UNREAD', 1, @todayIn, 'Cam in', NULL, NULL, NULL), " +
                    "('51F44444', 0, @todayLater, 'Cam in', '', NULL, NULL), " +
                    "('29B33333', 0, @earlier, 'Cam in', @earlier, 'Cam out', NULL)";
                command.Parameters.AddWithValue("@todayIn", today.AddHours(8).ToString(format));
                command.Parameters.AddWithValue("@todayOut", today.AddHours(9).ToString(format));
                command.Parameters.AddWithValue("@todayLater", today.AddHours(10).ToString(format));
                command.Parameters.AddWithValue("@yesterday", today.AddHours(-2).ToString(format));
                command.Parameters.AddWithValue("@earlier", today.AddDays(-2).ToString(format));
                command.ExecuteNonQuery();
            }

            string html = Get("/dashboard");
            // The entries today are 30A11111, UNREAD and 51F44444, which gives 3. The exits today
            // are 30A11111 and 30A22222, which gives 2. The four rows with either side today make
            // the total, and 29B33333 is left out.
            Assert.Contains(Cards(3, 2, 4), html);
            // A vehicle still inside has an empty exit time and sorts by its entry, newest first.
            Assert.StartsWith("<tbody><tr><td>51F44444</td><td>" + today.AddHours(10).ToString(format) + "</td><td>Cam in</td><td>---</td>", html.Substring(html.IndexOf("<tbody>")));
            Assert.Contains("<td>30A11111</td><td>" + today.AddHours(8).ToString(format) + "</td><td>Cam in</td><td>" + today.AddHours(9).ToString(format) + "</td><td>Cam out</td><td>Nguyen Van A</td>", html);
            // 30A22222 is listed because its exit is today, and it shows its entry time from the
            // day before.
            Assert.Contains("<td>30A22222</td><td>" + today.AddHours(-2).ToString(format) + "</td>", html);
            // The row flagged NotFoundPlate shows --- in place of its plate text, so "UNREAD"
            // never appears. Its missing exit time, exit camera and customer also show ---.
            Assert.Contains("<td>---</td><td>" + today.AddHours(8).ToString(format) + "</td><td>Cam in</td><td>---</td><td>---</td><td>---</td>", html);
            Assert.DoesNotContain("UNREAD", html);
            // Both times of 29B33333 lie two days back, outside today's range.
            Assert.DoesNotContain("29B33333", html);

            // A POST to the same route is answered 405.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, Send(HttpMethod.Post, "/dashboard").StatusCode);

            // A stored time that does not parse fails the search, and the request is answered 500.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(AppContext.BaseDirectory, "alpr.db")))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // 'not a time' is non-empty, so the repository parses it, the parse throws, and
                // Handle answers 500. NotFoundPlate takes its default of 0.
                command.CommandText = "INSERT INTO Visits (LicensePlate, InTime, OutTime) VALUES ('30A55555', @todayIn, 'not a time')";
                command.Parameters.AddWithValue("@todayIn", today.AddHours(8).ToString(format));
                command.ExecuteNonQuery();
            }
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Get, "/dashboard").StatusCode);
        }

        [Fact]
        public void LogShowsTheDaysFileEscaped()
        {
            // The text holds <, > and &, which must come back escaped inside the log box.
            WriteLog(new DateTime(2026, 1, 2), "plate <30A-111.11> & done");
            Assert.Contains("<pre class=\"log-box\">plate &lt;30A-111.11&gt; &amp; done</pre>", Get("/log?date=2026-01-02"));

            // No log file exists for that date, so the page shows its not-found message.
            Assert.Contains("<p>Khong tim thay file log.</p>", Get("/log?date=2001-01-01"));

            // The page does not accept a date in dd-MM-yyyy form. It falls back to today, both in
            // the date field and in the path it shows.
            string fallback = Get("/log?date=02-01-2026");
            Assert.Contains("value=\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\"", fallback);
            // Path.Combine uses the platform separator, which matches the path the page shows.
            Assert.Contains(Path.Combine("logs", DateTime.Now.ToString("dd_MM_yyyy"), "live_view_log.txt"), fallback);
        }

        [Fact]
        public void StreamLogShowsTodaysFile()
        {
            // With no date parameter the page reads today's file, and it shows the full path above
            // the content.
            string filePath = WriteLog(DateTime.Now.Date, "Start session id 9");
            string html = Get("/stream-log");
            Assert.Contains("<div class=\"muted\">" + filePath + "</div><pre class=\"log-box\">Start session id 9</pre>", html);
            Assert.Contains("class=\"active\" href=\"/stream-log\"", html);
        }

        [Fact]
        public void StatisticalReportsSentSessions()
        {
            // Session 1 sends to the API and succeeds. Session 2 starts and ends without sending.
            // Session 3 sends and fails. The SPEAK TEXT entry names no session and falls inside
            // session 1.
            WriteLog(new DateTime(2026, 1, 3),
                Entry("10:00:00.000", "Start session id 1") +
                Entry("10:00:01.500", "Push to analytics, id = 1") +
                Entry("10:00:02.000", "Ket qua camId: 2, huong: in, best index: 1, id: 1\nRes 0: plate = 30A00000, score = 0.6\nRes 1: plate = 30A11111, score = 0.9") +
                Entry("10:00:03.000", "Start session id 2") +
                Entry("10:00:03.500", "End session id 2") +
                Entry("10:00:04.000", "SEND TO API: cam = 2, plate = 30A11112, huong = vao, id = 1") +
                Entry("10:00:04.250", "SEND TO API SUCCESS: cam = 2, msg = {\"statusCode\":200,\"message\":\"OK\"}, id = 1") +
                Entry("10:00:05.000", "SPEAK TEXT: session id = none, text = Moi vao, start time = 2026/01/03 10:00:05, download time = 350 ms") +
                Entry("10:00:06.000", "End session id 1") +
                Entry("10:00:07.000", "Start session id 3") +
                Entry("10:00:08.000", "SEND TO API: cam = 3, plate = 51F33333, huong = ra, id = 3") +
                Entry("10:00:09.000", "SEND TO API FAIL: cam = 3, msg = timeout, id = 3") +
                Entry("10:00:10.000", "End session id 3"));
            // Decoding lets the expected text use the em dash and accented words directly, however
            // the page encodes them.
            string html = WebUtility.HtmlDecode(Get("/statistical?date=2026-01-03"));

            // Each offset is counted from the session start at 10:00:00.000. The plate is 30A11112
            // from the SEND TO API line, not the best result 30A11111. The speech ends at 10:00:05
            // plus the 350 ms download, which gives 10:00:05.350.
            Assert.Contains("<td class=\"number-cell\">1</td><td>10:00:00.000 (+0.000s)</td><td>30A11112</td><td class=\"direction-cell\">Vào</td>" +
                "<td>10:00:01.500 (+1.500s)</td><td>10:00:02.000 (+2.000s)</td><td>10:00:04.000 (+4.000s)</td><td>10:00:04.250 (+4.250s)</td>" +
                "<td class=\"api-result-cell\">200 — OK</td><td class=\"speech-yes\">Có</td><td>10:00:05.000 (+5.000s)</td><td>10:00:05.350 (+5.350s)</td>" +
                "<td class=\"speech-text-cell\">Moi vao</td>", html);
            // Session 3 becomes row 2, with "ra" shown as "Ra" and its offsets starting again at
            // +0.000s.
            Assert.Contains("<td class=\"number-cell\">2</td><td>10:00:07.000 (+0.000s)</td><td>51F33333</td><td class=\"direction-cell\">Ra</td>", html);
            // A failed send shows its message after the error label. With no SPEAK TEXT, the
            // speech cell shows the no value with an empty class.
            Assert.Contains("<td class=\"api-result-cell\">Lỗi — timeout</td><td class=\"\">Không</td>", html);
            // Session 2 sent nothing, so only two rows are numbered.
            Assert.DoesNotContain("number-cell\">3<", html);
            // The export button is enabled when the day has rows.
            Assert.Contains("id=\"export-statistical\">", html);

            // The only session on this day never sends to the API, so there are no rows and the
            // export button is disabled.
            WriteLog(new DateTime(2026, 1, 4), Entry("10:00:00.000", "Start session id 1") + Entry("10:00:01.000", "End session id 1"));
            Assert.Contains("id=\"export-statistical\" disabled>", Get("/statistical?date=2026-01-04"));
        }

        [Fact]
        public void UnknownPathIsNotFound()
        {
            // No route maps this path, so the server itself answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "/nothing-here").StatusCode);
        }
    }
}
