/*
 * Serves a small HTML web console: a dashboard of today's visit records from the visit-customer
 * repository, a viewer for one day's text log, a self-reloading view of today's log, and a
 * statistics page that rebuilds per-session timings from that log. Each page handler refuses
 * anything but GET, builds its body in a StringBuilder with dynamic text passed through H for HTML
 * encoding, wraps it with Layout, and returns it through Html as a UTF-8 200 response. The
 * statistics path reads the file from GetLogFilePath, splits it into timestamped entries in
 * ParseLogEntries, and folds those into SessionStat rows in BuildSessionStats. It then renders a
 * table whose browser script sorts the time columns and exports the rows with ExcelJS.
 */
using ObdeNix.ALPR.Repository.Base;
using ObdeNix.ALPR.Repository.Models;
using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    /// <summary>
    /// Holds no instance state of its own, so the single instance from Instance can serve every
    /// request, and the helpers are static.
    /// </summary>
    internal class WebLogController : BaseController
    {
        /// <summary>
        /// Passed to the repository search as the size of the single page the dashboard fetches, so
        /// every count on the dashboard covers at most this many records.
        /// </summary>
        private const int DashboardHistoryLimit = 100;
        /// <summary>
        /// Backing field for Instance, filled on first access.
        /// </summary>
        private static WebLogController _instance;

        /// <summary>
        /// Shows today's vehicle counts and a history table built from one repository search for
        /// today's time window.
        /// </summary>
        public FQHttpResponse Dashboard(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            // Today's window runs from local midnight to 23:59:59, so a visit is only found if the
            // repository matches it within that range.
            DateTime today = DateTime.Now.Date;
            PaginationData<VisitCustomerModel> result = new VisitCustomerRepository().Search(new SearchVisitCustHistoryParams
            {
                FromTime = today,
                ToTime = today.AddDays(1).AddSeconds(-1)
            }, 0, DashboardHistoryLimit);

            // A null result or null item list becomes an empty list, so the counts are 0 and the
            // table has only headers.
            var items = (result != null && result.Items != null) ? result.Items : new List<VisitCustomerModel>();
            // The in and out counts are taken only from the fetched rows, so with more than
            // DashboardHistoryLimit visits today they undercount; a row counts for "in" only when
            // it has an in event dated today, and the same holds for "out".
            int inCount = items.Count(x => x.HasIn && x.InTime.Date == today);
            int outCount = items.Count(x => x.HasOut && x.OutTime.Date == today);

            StringBuilder body = new StringBuilder();
            body.Append("<h1>Dashboard</h1>");
            body.Append("<div class=\"cards\">");
            body.Append("<div class=\"card\"><div class=\"label\">Xe vao hom nay</div><div class=\"value\">" + inCount + "</div></div>");
            body.Append("<div class=\"card\"><div class=\"label\">Xe ra hom nay</div><div class=\"value\">" + outCount + "</div></div>");
            body.Append("<div class=\"card\"><div class=\"label\">Tong giao dich</div><div class=\"value\">" + items.Count + "</div></div>");
            body.Append("</div>");

            body.Append("<h2>Lich su vao/ra</h2>");
            body.Append("<table><thead><tr><th>Bien so</th><th>Vao</th><th>Camera vao</th><th>Ra</th><th>Camera ra</th><th>Khach hang</th></tr></thead><tbody>");
            foreach (VisitCustomerModel item in items)
            {
                body.Append("<tr>");
                // Each cell falls back to "---" when its event or value is absent, and every value
                // goes through H because plate, camera and customer names are data, not markup.
                body.Append("<td>" + H(item.NotFoundPlate ? "---" : item.LicensePlate) + "</td>");
                body.Append("<td>" + H(item.HasIn ? item.InTime.ToString("yyyy-MM-dd HH:mm:ss") : "---") + "</td>");
                body.Append("<td>" + H(item.HasIn ? item.InCameraName : "---") + "</td>");
                body.Append("<td>" + H(item.HasOut ? item.OutTime.ToString("yyyy-MM-dd HH:mm:ss") : "---") + "</td>");
                body.Append("<td>" + H(item.HasOut ? item.OutCameraName : "---") + "</td>");
                body.Append("<td>" + H(string.IsNullOrWhiteSpace(item.CustomerName) ? "---" : item.CustomerName) + "</td>");
                body.Append("</tr>");
            }
            body.Append("</tbody></table>");

            // The third argument marks the Dashboard link as active in the side menu.
            return Html(Layout("Dashboard", body.ToString(), "/dashboard"));
        }

        /// <summary>
        /// Shows the whole log file for the requested day as plain text, reading the full file on
        /// each request.
        /// </summary>
        public FQHttpResponse Log(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            // A missing or malformed date query value falls back to today, so /log with no
            // parameters shows today's file.
            DateTime date = GetDate(context);
            string filePath = GetLogFilePath(date);
            // The file is read with UTF-8 in one call; an absent file yields empty text and the
            // "not found" message below.
            string logText = File.Exists(filePath) ? File.ReadAllText(filePath, Encoding.UTF8) : "";

            StringBuilder body = new StringBuilder();
            body.Append("<h1>Log</h1>");
            body.Append(DateForm("/log", date));
            body.Append("<div class=\"muted\">" + H(filePath) + "</div>");

            if (!File.Exists(filePath))
            {
                body.Append("<p>Khong tim thay file log.</p>");
            }
            else
            {
                body.Append("<pre class=\"log-box\">" + H(logText) + "</pre>");
            }

            return Html(Layout("Log", body.ToString(), "/log"));
        }

        public FQHttpResponse StreamLog(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            // Always today's file, the one that Log shows by default. The page reloads itself
            // every 2 seconds and scrolls to the end, so it follows the file as it grows.
            string filePath = GetLogFilePath(DateTime.Now.Date);
            StringBuilder body = new StringBuilder();
            body.Append("<h1>Stream log</h1>");
            body.Append("<div class=\"muted\">" + H(filePath) + "</div>");
            body.Append(File.Exists(filePath)
                ? "<pre class=\"log-box\">" + H(File.ReadAllText(filePath, Encoding.UTF8)) + "</pre>"
                : "<p>Khong tim thay file log.</p>");
            // The script runs after the log text is in the page, so scrolling to the body's height
            // lands on the newest lines before the next reload.
            body.Append("<script>window.scrollTo(0, document.body.scrollHeight); setTimeout(function () { location.reload(); }, 2000);</script>");

            return Html(Layout("Stream log", body.ToString(), "/stream-log"));
        }

        /// <summary>
        /// Builds a per-session timing table for the requested day from the parsed log, with time
        /// columns shown as clock time plus the offset from the session start.
        /// </summary>
        public FQHttpResponse Statistical(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            DateTime date = GetDate(context);
            string filePath = GetLogFilePath(date);
            // Parsing only happens when the file exists; otherwise the list is empty and the page
            // shows the "not found" message instead of a table.
            List<SessionStat> stats = File.Exists(filePath)
                ? BuildSessionStats(ParseLogEntries(filePath, date))
                : new List<SessionStat>();

            StringBuilder body = new StringBuilder();
            body.Append("<h1>Statistical</h1>");
            body.Append(DateForm("/statistical", date));
            body.Append("<div class=\"muted\">" + H(filePath) + "</div>");

            if (!File.Exists(filePath))
            {
                body.Append("<p>Khong tim thay file log.</p>");
            }
            else
            {
                body.Append("<div class=\"statistical-actions\">");
                // The export button is disabled when no session passed the filter in
                // BuildSessionStats, since there would be no rows to export.
                body.Append("<button type=\"button\" id=\"export-statistical\"" + (stats.Count == 0 ? " disabled" : "") + ">Xuất Excel</button>");
                body.Append("</div>");
                body.Append("<div class=\"statistical-wrap\">");
                body.Append("<table id=\"statistical-table\" class=\"statistical-table\"><thead><tr>");
                body.Append("<th>STT</th>");
                body.Append("<th>Bắt đầu nhận diện</th>");
                body.Append("<th>Biển số</th>");
                body.Append("<th>Hướng</th>");
                // The index given to each sortable header is the zero-based cell position in a
                // row, so with the row layout below 4 to 7 and 11 point at the analytics,
                // direction, send, return and start-reading cells; the header order here must stay
                // in step with the cell order in the loop.
                body.Append(SortableTimeHeader("Gửi analytics", 4));
                body.Append(SortableTimeHeader("Xác định hướng", 5));
                body.Append(SortableTimeHeader("Gửi API", 6));
                body.Append(SortableTimeHeader("API trả về", 7));
                body.Append("<th>Kết quả API</th>");
                body.Append("<th>Có speech?</th>");
                body.Append("<th>Thời gian speech</th>");
                body.Append(SortableTimeHeader("Thời gian bắt đầu đọc", 11));
                body.Append("<th>Speech text</th>");
                body.Append("</tr></thead><tbody>");
                foreach (SessionStat stat in stats)
                {
                    body.Append("<tr>");
                    body.Append("<td class=\"number-cell\">" + stat.Index + "</td>");
                    // The start column compares StartTime with itself, so it always shows the
                    // start clock time with an offset of +0.000s.
                    body.Append("<td>" + H(FormatTimeline(stat.StartTime, stat.StartTime)) + "</td>");
                    body.Append("<td>" + H(ValueOrDash(stat.LicensePlate)) + "</td>");
                    body.Append("<td class=\"direction-cell\">" + H(ValueOrDash(stat.Direction)) + "</td>");
                    // Every timing cell is measured against StartTime, for example analytics at
                    // 10:00:01.250 after a start at 10:00:00.000 shows "10:00:01.250 (+1.250s)",
                    // the bracketed form the browser script reads when sorting.
                    body.Append("<td>" + H(FormatTimeline(stat.AnalyticsTime, stat.StartTime)) + "</td>");
                    body.Append("<td>" + H(FormatTimeline(stat.DirectionTime, stat.StartTime)) + "</td>");
                    body.Append("<td>" + H(FormatTimeline(stat.SendApiTime, stat.StartTime)) + "</td>");
                    body.Append("<td>" + H(FormatTimeline(stat.ApiReturnTime, stat.StartTime)) + "</td>");
                    body.Append("<td class=\"api-result-cell\">" + H(ValueOrDash(stat.ApiResult)) + "</td>");
                    // Only sessions that received speech get the speech-yes class, which the
                    // stylesheet in Layout highlights in green.
                    body.Append("<td class=\"" + (stat.HasSpeak ? "speech-yes" : "") + "\">" + (stat.HasSpeak ? "Có" : "Không") + "</td>");
                    body.Append("<td>" + H(FormatTimeline(stat.AudioDownloadTime, stat.StartTime)) + "</td>");
                    body.Append("<td>" + H(FormatTimeline(stat.SpeakTime, stat.StartTime)) + "</td>");
                    body.Append("<td class=\"speech-text-cell\">" + H(ValueOrDash(stat.SpeakText)) + "</td>");
                    body.Append("</tr>");
                }
                body.Append("</tbody></table></div>");
                // The script is only added alongside the table, and it finds the button and table
                // by their ids, so renaming those ids here also requires changing the script.
                body.Append(StatisticalExportScript(date));
            }

            return Html(Layout("Statistical", body.ToString(), "/statistical"));
        }

        /// <summary>
        /// Wraps page content in the shared HTML shell with the stylesheet and side menu; content
        /// is inserted without encoding, so callers must pass already-encoded markup, while the
        /// title is encoded here.
        /// </summary>
        public static string Layout(string title, string content, string activePath)
        {
            return "<!doctype html>\n" +
                "<html>\n" +
                "<head>\n" +
                "    <meta charset=\"utf-8\">\n" +
                "    <title>" + H(title) + "</title>\n" +
                "    <style>\n" +
                "        body { margin: 0; color: #222; background: #f5f5f5; font-family: Arial, sans-serif; font-size: 14px; }\n" +
                "        .layout { display: flex; min-height: 100vh; }\n" +
                "        main { flex: 1; padding: 18px; overflow: auto; }\n" +
                "        aside { width: 190px; background: #202020; color: #fff; padding: 14px; }\n" +
                "        aside h3 { margin: 0 0 12px 0; font-size: 16px; }\n" +
                "        aside a { display: block; color: #ddd; text-decoration: none; padding: 9px 10px; margin-bottom: 6px; border-radius: 4px; }\n" +
                "        aside a.active, aside a:hover { background: #3a3a3a; color: #fff; }\n" +
                "        h1 { margin-top: 0; }\n" +
                "        h2 { margin-top: 20px; }\n" +
                "        table { width: 100%; border-collapse: collapse; background: #fff; }\n" +
                "        th, td { border: 1px solid #ddd; padding: 7px; text-align: left; vertical-align: top; }\n" +
                "        th { background: #eee; }\n" +
                "        form { margin: 12px 0; }\n" +
                "        input, button { padding: 6px 8px; }\n" +
                "        .cards { display: flex; gap: 12px; margin-bottom: 14px; }\n" +
                "        .card { background: #fff; border: 1px solid #ddd; padding: 12px; min-width: 150px; }\n" +
                "        .label { color: #666; }\n" +
                "        .value { font-size: 28px; margin-top: 4px; }\n" +
                "        .muted { color: #666; margin: 8px 0 12px 0; }\n" +
                "        .log-box { background: #111; color: #e7e7e7; padding: 12px; white-space: pre-wrap; overflow: auto; }\n" +
                "        .speak-text { margin: 8px 0; padding: 8px; background: #f7f7f7; border: 1px solid #ddd; white-space: pre-wrap; }\n" +
                "        .statistical-actions { margin: 10px 0; }\n" +
                "        .statistical-actions button { color: #fff; background: #075b6a; border: 1px solid #075b6a; border-radius: 3px; cursor: pointer; }\n" +
                "        .statistical-actions button:hover { background: #064b57; }\n" +
                "        .statistical-actions button:disabled { opacity: .55; cursor: default; }\n" +
                "        .statistical-wrap { width: 100%; overflow-x: auto; border: 1px solid #b7d4dc; background: #fff; }\n" +
                "        .statistical-table { min-width: 1600px; border: 0; table-layout: auto; }\n" +
                "        .statistical-table th { padding: 11px 9px; color: #fff; background: #075b6a; border-color: #377f8c; text-align: center; white-space: nowrap; }\n" +
                "        .statistical-table th.sortable-time { cursor: pointer; user-select: none; }\n" +
                "        .statistical-table th.sortable-time:hover { background: #064b57; }\n" +
                "        .statistical-table .sort-indicator { display: inline-block; width: 16px; margin-left: 5px; color: #b9e8ef; text-align: center; }\n" +
                "        .statistical-table th[aria-sort=\"ascending\"] .sort-indicator,\n" +
                "        .statistical-table th[aria-sort=\"descending\"] .sort-indicator { color: #fff; }\n" +
                "        .statistical-table td { padding: 8px 9px; border-color: #9fcbd7; white-space: nowrap; }\n" +
                "        .statistical-table tbody tr:nth-child(odd) td { background: #cfeef7; }\n" +
                "        .statistical-table tbody tr:nth-child(even) td { background: #fff; }\n" +
                "        .statistical-table .number-cell, .statistical-table .direction-cell { text-align: center; }\n" +
                "        .statistical-table .api-result-cell, .statistical-table .speech-text-cell { white-space: normal; min-width: 260px; }\n" +
                "        .statistical-table tbody tr td.speech-yes { color: #176b2c; background: #eaf6df; font-weight: bold; }\n" +
                "    </style>\n" +
                "</head>\n" +
                "<body>\n" +
                "    <div class=\"layout\">\n" +
                "        <aside>\n" +
                "            <h3>Web Log</h3>\n" +
                "            " + Nav("/dashboard", "Dashboard", activePath) + "\n" +
                "            " + Nav("/stream-log", "Stream log", activePath) + "\n" +
                "            " + Nav("/log", "Log", activePath) + "\n" +
                "            " + Nav("/statistical", "Statistical", activePath) + "\n" +
                "        </aside>\n" +
                "        <main>" + content + "</main>\n" +
                "    </div>\n" +
                "</body>\n" +
                "</html>";
        }

        /// <summary>
        /// The form submits by GET to the same page with a date field, which GetDate reads back;
        /// the yyyy-MM-dd value is the format both the date input and GetDate expect.
        /// </summary>
        private static string DateForm(string action, DateTime date)
        {
            return "<form method=\"get\" action=\"" + H(action) + "\">" +
                "<input type=\"date\" name=\"date\" value=\"" + H(date.ToString("yyyy-MM-dd")) + "\"> " +
                "<button type=\"submit\">Load</button>" +
                "</form>";
        }

        /// <summary>
        /// The header is focusable and starts with aria-sort "none" and the neutral arrow; the
        /// browser script updates both attributes as the sort direction changes.
        /// </summary>
        private static string SortableTimeHeader(string title, int columnIndex)
        {
            return "<th class=\"sortable-time\" data-column-index=\"" + columnIndex + "\" aria-sort=\"none\" " +
                "tabindex=\"0\" title=\"Sắp xếp theo thời gian xử lý\">" + H(title) +
                "<span class=\"sort-indicator\" aria-hidden=\"true\">⇅</span></th>";
        }

        /// <summary>
        /// Returns a browser script for the statistics table. Clicking or pressing Enter or Space
        /// on a time header cycles that column through descending, ascending and original order;
        /// switching to another header starts again at descending. Cells without a "(±n.nnns)"
        /// offset sort last, ties fall back to the STT number, and rows are moved by re-appending
        /// them to the body. Export copies the table as currently shown, including its sort order,
        /// into a one-sheet workbook with a frozen, filtered header row, and downloads it with the
        /// requested date in the file name.
        /// </summary>
        private static string StatisticalExportScript(DateTime date)
        {
            return @"
<script src=""https://cdnjs.cloudflare.com/ajax/libs/exceljs/4.4.0/exceljs.min.js""></script>
<script>
(function () {
    var exportButton = document.getElementById('export-statistical');
    var table = document.getElementById('statistical-table');
    if (!exportButton || !table)
        return;

    var tableBody = table.querySelector('tbody');
    var sortableHeaders = table.querySelectorAll('th.sortable-time');
    var activeSortHeader = null;
    var activeSortDirection = 0;

    function getStt(row) {
        return parseInt(row.cells[0].textContent.trim(), 10) || 0;
    }

    function getProcessingTime(row, columnIndex) {
        var match = row.cells[columnIndex].textContent.match(/\(([+-]?\d+(?:\.\d+)?)s\)/);
        return match ? parseFloat(match[1]) : null;
    }

    function updateSortIndicators() {
        Array.prototype.forEach.call(sortableHeaders, function (header) {
            var indicator = header.querySelector('.sort-indicator');
            if (header !== activeSortHeader || activeSortDirection == 0) {
                header.setAttribute('aria-sort', 'none');
                indicator.textContent = '⇅';
            }
            else if (activeSortDirection == 1) {
                header.setAttribute('aria-sort', 'descending');
                indicator.textContent = '▼';
            }
            else {
                header.setAttribute('aria-sort', 'ascending');
                indicator.textContent = '▲';
            }
        });
    }

    function sortByHeader(header) {
        if (activeSortHeader !== header) {
            activeSortHeader = header;
            activeSortDirection = 1;
        }
        else {
            activeSortDirection = (activeSortDirection + 1) % 3;
        }

        var columnIndex = parseInt(header.getAttribute('data-column-index'), 10);
        var rows = Array.prototype.slice.call(tableBody.querySelectorAll('tr'));
        rows.sort(function (firstRow, secondRow) {
            if (activeSortDirection == 0)
                return getStt(firstRow) - getStt(secondRow);

            var firstTime = getProcessingTime(firstRow, columnIndex);
            var secondTime = getProcessingTime(secondRow, columnIndex);
            if (firstTime === null && secondTime === null)
                return getStt(firstRow) - getStt(secondRow);
            if (firstTime === null)
                return 1;
            if (secondTime === null)
                return -1;

            var difference = activeSortDirection == 1 ?
                secondTime - firstTime :
                firstTime - secondTime;
            return difference != 0 ? difference : getStt(firstRow) - getStt(secondRow);
        });

        rows.forEach(function (row) {
            tableBody.appendChild(row);
        });
        updateSortIndicators();
    }

    Array.prototype.forEach.call(sortableHeaders, function (header) {
        header.addEventListener('click', function () {
            sortByHeader(header);
        });
        header.addEventListener('keydown', function (event) {
            if (event.key === 'Enter' || event.key === ' ') {
                event.preventDefault();
                sortByHeader(header);
            }
        });
    });

    exportButton.addEventListener('click', function () {
        if (typeof ExcelJS === 'undefined') {
            alert('Không tải được thư viện ExcelJS.');
            return;
        }

        var originalText = exportButton.textContent;
        exportButton.disabled = true;
        exportButton.textContent = 'Đang xuất...';

        var workbook = new ExcelJS.Workbook();
        workbook.creator = 'ObdeNix.ALPR';
        workbook.created = new Date();

        var worksheet = workbook.addWorksheet('Statistical', {
            views: [{ state: 'frozen', ySplit: 1 }]
        });

        var headers = Array.prototype.map.call(
            table.querySelectorAll('thead th'),
            function (cell) { return cell.textContent.trim(); }
        );
        worksheet.addRow(headers);

        Array.prototype.forEach.call(table.querySelectorAll('tbody tr'), function (row) {
            var values = Array.prototype.map.call(
                row.querySelectorAll('td'),
                function (cell) { return cell.textContent.trim(); }
            );
            worksheet.addRow(values);
        });

        var widths = [8, 29, 24, 12, 29, 29, 29, 29, 50, 14, 29, 29, 45];
        worksheet.columns.forEach(function (column, index) {
            column.width = widths[index] || 20;
        });

        var headerRow = worksheet.getRow(1);
        headerRow.height = 24;
        headerRow.font = { bold: true, color: { argb: 'FFFFFFFF' } };
        headerRow.fill = { type: 'pattern', pattern: 'solid', fgColor: { argb: 'FF075B6A' } };
        headerRow.alignment = { horizontal: 'center', vertical: 'middle' };

        worksheet.eachRow(function (row, rowNumber) {
            if (rowNumber > 1 && rowNumber % 2 == 0)
                row.fill = { type: 'pattern', pattern: 'solid', fgColor: { argb: 'FFCFEFF7' } };

            row.eachCell(function (cell, columnNumber) {
                cell.border = {
                    top: { style: 'thin', color: { argb: 'FF9FCBD7' } },
                    left: { style: 'thin', color: { argb: 'FF9FCBD7' } },
                    bottom: { style: 'thin', color: { argb: 'FF9FCBD7' } },
                    right: { style: 'thin', color: { argb: 'FF9FCBD7' } }
                };

                if (rowNumber > 1) {
                    cell.alignment = {
                        horizontal: columnNumber == 1 || columnNumber == 4 || columnNumber == 10 ? 'center' : 'left',
                        vertical: 'middle',
                        wrapText: columnNumber == 9 || columnNumber == 13
                    };
                }
            });
        });

        worksheet.autoFilter = {
            from: { row: 1, column: 1 },
            to: { row: Math.max(1, worksheet.rowCount), column: headers.length }
        };

        workbook.xlsx.writeBuffer().then(function (buffer) {
            var blob = new Blob([buffer], {
                type: 'application/vnd.openxmlformats-officedocument.spreadsheetml.sheet'
            });
            var url = URL.createObjectURL(blob);
            var link = document.createElement('a');
            link.href = url;
            link.download = 'ALPR_statistical_" + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + @".xlsx';
            document.body.appendChild(link);
            link.click();
            document.body.removeChild(link);
            URL.revokeObjectURL(url);
        }).catch(function (error) {
            alert('Không thể xuất file Excel: ' + error);
        }).then(function () {
            exportButton.disabled = false;
            exportButton.textContent = originalText;
        });
    });
})();
</script>";
        }

        /// <summary>
        /// The link gets the active class only when its href equals the page's path exactly.
        /// </summary>
        private static string Nav(string href, string text, string activePath)
        {
            return "<a class=\"" + (href == activePath ? "active" : "") + "\" href=\"" + H(href) + "\">" + H(text) + "</a>";
        }

        /// <summary>
        /// The declared charset matches the UTF-8 bytes, so the accented Vietnamese labels render
        /// correctly.
        /// </summary>
        private static FQHttpResponse Html(string html)
        {
            return new FQHttpResponse(HttpStatusCode.OK, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
        }

        /// <summary>
        /// Reads the day to show from the "date" query value, using today when the value is absent
        /// or fails exact parsing.
        /// </summary>
        private static DateTime GetDate(HttpListenerContext context)
        {
            string input = context.Request.QueryString["date"];
            DateTime date;
            // Exact parsing with the invariant culture accepts only yyyy-MM-dd, for example
            // "2024-03-05"; a value like "05/03/2024" falls back to today.
            if (!string.IsNullOrWhiteSpace(input) && DateTime.TryParseExact(input, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date.Date;
            }

            return DateTime.Now.Date;
        }

        /// <summary>
        /// Log files live in one folder per day under the application's base directory, for example
        /// a 5 March date maps to logs/05_03_2024/live_view_log.txt.
        /// </summary>
        private static string GetLogFilePath(DateTime date)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", date.ToString("dd_MM_yyyy"), "live_view_log.txt");
        }

        /// <summary>
        /// Splits a day's log into entries: each starts with a "TIME: hh:mm:ss.fff - FILE: ... -
        /// LINE: n" header line, and the message runs until a blank line followed by the next TIME
        /// header or the end of the text.
        /// </summary>
        private static List<LogEntry> ParseLogEntries(string filePath, DateTime date)
        {
            string logText = File.ReadAllText(filePath, Encoding.UTF8);
            List<LogEntry> entries = new List<LogEntry>();
            // Singleline lets the lazy message group span several lines, and the lookahead stops
            // it only at a blank line before "TIME:", so multi-line messages such as the numbered
            // "Res n:" plate lines stay in one entry.
            MatchCollection matches = Regex.Matches(
                logText,
                @"TIME:\s*(?<time>\d{2}:\d{2}:\d{2}\.\d{3})\s*-\s*FILE:\s*(?<file>.*?)\s*-\s*LINE:\s*(?<line>\d+)\s*\r?\n(?<msg>.*?)(?=\r?\n\r?\nTIME:|\z)",
                RegexOptions.Singleline);

            foreach (Match match in matches)
            {
                TimeSpan time;
                // An hour above 23 or another bad time fails the exact hh:mm:ss.fff parse, and
                // that entry is skipped entirely.
                if (!TimeSpan.TryParseExact(match.Groups["time"].Value, @"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture, out time))
                    continue;

                int lineNumber;
                // A line number that fails to parse is left as 0 and the entry is still kept.
                int.TryParse(match.Groups["line"].Value, out lineNumber);
                // Log lines carry only a time of day, so each entry is placed on the requested
                // date; entries written after midnight into the same file keep that date, which
                // FormatTimeline's day folding accounts for.
                entries.Add(new LogEntry
                {
                    Time = date.Date.Add(time),
                    File = match.Groups["file"].Value.Trim(),
                    Line = lineNumber,
                    Message = match.Groups["msg"].Value.Trim()
                });
            }

            return entries;
        }

        /// <summary>
        /// Walks the entries in file order and tracks a SessionStat for each "Start session id"
        /// line, attaching later lines to it by the id found in each message. Each pattern is tried
        /// in turn and the first match ends the work for that entry. Most timestamps are kept from
        /// their first occurrence, so repeated log lines for a session do not move them.
        /// </summary>
        private static List<SessionStat> BuildSessionStats(List<LogEntry> entries)
        {
            List<SessionStat> allSessions = new List<SessionStat>();
            // A repeated session id replaces the dictionary entry, so later lines attach to the
            // newest session with that id while the older one stays in allSessions with whatever
            // it had gathered.
            Dictionary<string, SessionStat> latestSessionsById = new Dictionary<string, SessionStat>();
            // The session whose API call most recently succeeded and has not yet been given
            // speech; speech lines that carry no session id are attached to it.
            SessionStat currentSpeechSession = null;

            foreach (LogEntry entry in entries)
            {
                // The start pattern is not anchored and is checked first, so any message
                // containing "Start session id n" opens a new session even if it would match a
                // later pattern too.
                Match startMatch = Regex.Match(entry.Message, @"Start session id\s*(?<id>\d+)", RegexOptions.IgnoreCase);
                if (startMatch.Success)
                {
                    SessionStat session = new SessionStat { SessionId = startMatch.Groups["id"].Value, StartTime = entry.Time };
                    allSessions.Add(session);
                    // A new session never starts with any other times set, so the HasValue guards
                    // below treat it as untouched.
                    latestSessionsById[session.SessionId] = session;
                    continue;
                }

                Match endMatch = Regex.Match(entry.Message, @"End session id\s*(?<id>\d+)", RegexOptions.IgnoreCase);
                if (endMatch.Success)
                {
                    SessionStat session = GetLatestSession(latestSessionsById, endMatch.Groups["id"].Value);
                    // Lines for an id that was never started are ignored, and only the first end
                    // line sets EndTime.
                    if (session != null && !session.EndTime.HasValue)
                        session.EndTime = entry.Time;
                    continue;
                }

                // Anchored at the message start, so only messages that begin with this text count
                // as the analytics push.
                Match analyticsMatch = Regex.Match(
                    entry.Message,
                    @"^Push to analytics,\s*id\s*=\s*(?<id>\d+)",
                    RegexOptions.IgnoreCase);
                if (analyticsMatch.Success)
                {
                    SessionStat session = GetLatestSession(latestSessionsById, analyticsMatch.Groups["id"].Value);
                    if (session != null && !session.AnalyticsTime.HasValue)
                        session.AnalyticsTime = entry.Time;
                    continue;
                }

                // Singleline lets ".*?" cross line breaks so the id can sit on a later line of the
                // same message.
                Match directionMatch = Regex.Match(
                    entry.Message,
                    @"^Ket qua xac dinh huong,.*?\bid\s*:\s*(?<id>\d+)",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (directionMatch.Success)
                {
                    SessionStat session = GetLatestSession(latestSessionsById, directionMatch.Groups["id"].Value);
                    if (session != null)
                    {
                        if (!session.DirectionTime.HasValue)
                            session.DirectionTime = entry.Time;

                        // The in/out value is searched separately in the whole message, and it
                        // only fills Direction when no earlier line has set it.
                        Match directionValueMatch = Regex.Match(entry.Message, @"\bhuong\s*:\s*(?<value>in|out)", RegexOptions.IgnoreCase);
                        if (directionValueMatch.Success && string.IsNullOrWhiteSpace(session.Direction))
                            session.Direction = FormatDirection(directionValueMatch.Groups["value"].Value);
                    }
                    continue;
                }

                // The prediction result gives the direction, the index of the best candidate and
                // the id; DirectionTime is shared with the direction line above, so whichever of
                // the two comes first sets it.
                Match predictResultMatch = Regex.Match(
                    entry.Message,
                    @"^Ket qua camId:.*?\bhuong\s*:\s*(?<direction>in|out).*?\bbest index\s*:\s*(?<bestIndex>\d+).*?\bid\s*:\s*(?<id>\d+)",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (predictResultMatch.Success)
                {
                    SessionStat session = GetLatestSession(latestSessionsById, predictResultMatch.Groups["id"].Value);
                    if (session != null)
                    {
                        if (!session.DirectionTime.HasValue)
                            session.DirectionTime = entry.Time;

                        if (string.IsNullOrWhiteSpace(session.Direction))
                            session.Direction = FormatDirection(predictResultMatch.Groups["direction"].Value);

                        // The plate is looked up among the message's "Res n:" lines by the best
                        // index, and only fills an empty plate.
                        if (string.IsNullOrWhiteSpace(session.LicensePlate))
                            session.LicensePlate = GetBestPlate(entry.Message, predictResultMatch.Groups["bestIndex"].Value);
                    }
                    continue;
                }

                // Matches "SEND TO API:" with the colon right after API, so the SUCCESS and FAIL
                // lines below do not match here; huong takes vao or ra here instead of in or out.
                Match sendApiMatch = Regex.Match(
                    entry.Message,
                    @"^SEND TO API:\s*.*?,\s*plate\s*=\s*(?<plate>.*?),\s*huong\s*=\s*(?<direction>vao|ra).*?,\s*id\s*=\s*(?<id>\d+)(?:\s*,|\s*$)",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (sendApiMatch.Success)
                {
                    SessionStat session = GetLatestSession(latestSessionsById, sendApiMatch.Groups["id"].Value);
                    if (session != null && !session.SendApiTime.HasValue)
                    {
                        // Unlike the earlier steps, the send line overwrites LicensePlate and
                        // Direction, so the values actually sent to the API win over those taken
                        // from the prediction lines, but only on the first send line.
                        session.SendApiTime = entry.Time;
                        session.LicensePlate = sendApiMatch.Groups["plate"].Value.Trim();
                        session.Direction = FormatDirection(sendApiMatch.Groups["direction"].Value);
                    }
                    continue;
                }

                // The greedy response group takes everything up to the last ", id = n" at the end,
                // so commas inside the JSON response stay in the response.
                Match apiSuccessMatch = Regex.Match(
                    entry.Message,
                    @"^SEND TO API SUCCESS:\s*.*?,\s*msg\s*=\s*(?<response>.*),\s*id\s*=\s*(?<id>\d+)\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (apiSuccessMatch.Success)
                {
                    // Only a successful API reply makes a session the target for id-less speech
                    // lines; it is set even when the session is unknown, which leaves the target
                    // null.
                    currentSpeechSession = GetLatestSession(latestSessionsById, apiSuccessMatch.Groups["id"].Value);
                    SetApiResponse(currentSpeechSession, entry.Time, apiSuccessMatch.Groups["response"].Value, true);
                    continue;
                }

                // A failed reply records its result but leaves the speech target unchanged.
                Match apiFailMatch = Regex.Match(
                    entry.Message,
                    @"^SEND TO API FAIL:\s*.*?,\s*msg\s*=\s*(?<response>.*),\s*id\s*=\s*(?<id>\d+)\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (apiFailMatch.Success)
                {
                    SetApiResponse(GetLatestSession(latestSessionsById, apiFailMatch.Groups["id"].Value), entry.Time, apiFailMatch.Groups["response"].Value, false);
                    continue;
                }

                // The start time in the message has a full date and a one- or two-digit hour, and
                // the download duration is in milliseconds; the id is either digits or "none".
                Match speakMatch = Regex.Match(
                    entry.Message,
                    @"^SPEAK TEXT:\s*session id\s*=\s*(?<id>none|\d+)\s*,\s*text\s*=\s*(?<text>.*?)\s*,\s*start time\s*=\s*(?<start>\d{4}/\d{2}/\d{2}\s+\d{1,2}:\d{2}:\d{2})\s*,\s*download time\s*=\s*(?<download>\d+)\s*ms\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (speakMatch.Success)
                {
                    string sessionId = speakMatch.Groups["id"].Value;
                    // With id "none" the speech goes to the session whose API call last succeeded,
                    // which may be null, in which case SetSpeechResult does nothing.
                    SessionStat session = string.Equals(sessionId, "none", StringComparison.OrdinalIgnoreCase)
                        ? currentSpeechSession
                        : GetLatestSession(latestSessionsById, sessionId);

                    DateTime downloadStartTime = entry.Time;
                    DateTime messageStartTime;
                    // The download start comes from the message when it parses as yyyy/MM/dd
                    // H:mm:ss, and otherwise from the entry's own time.
                    if (DateTime.TryParseExact(speakMatch.Groups["start"].Value, "yyyy/MM/dd H:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out messageStartTime))
                        downloadStartTime = messageStartTime;

                    DateTime audioPlayTime = downloadStartTime;
                    int downloadMilliseconds;
                    // Playback is taken as download start plus the download duration, for example
                    // 10:00:05 plus 1500 ms gives 10:00:06.500; an unparsable duration leaves it
                    // at the download start.
                    if (int.TryParse(speakMatch.Groups["download"].Value, out downloadMilliseconds))
                        audioPlayTime = downloadStartTime.AddMilliseconds(downloadMilliseconds);

                    SetSpeechResult(session, audioPlayTime, downloadStartTime, speakMatch.Groups["text"].Value);
                    // Once the pending session has been given its speech it is cleared, so the
                    // next id-less speech line waits for another successful API reply.
                    if (session == currentSpeechSession)
                        currentSpeechSession = null;
                    continue;
                }

                // The fallback form has only the text, so speech time is the entry time and no
                // download time is recorded.
                Match speakFallbackMatch = Regex.Match(
                    entry.Message,
                    @"^SPEAK TEXT\s*=\s*(?<text>.*)$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (speakFallbackMatch.Success)
                {
                    SetSpeechResult(currentSpeechSession, entry.Time, null, speakFallbackMatch.Groups["text"].Value);
                    if (currentSpeechSession != null)
                        currentSpeechSession = null;
                }
            }

            // Only sessions that started, ended, were sent to the API, and ended up with a plate
            // and a direction are shown; sessions missing any of these are dropped.
            List<SessionStat> stats = allSessions
                .Where(x => x.StartTime.HasValue &&
                            x.EndTime.HasValue &&
                            x.SendApiTime.HasValue &&
                            !string.IsNullOrWhiteSpace(x.LicensePlate) &&
                            !string.IsNullOrWhiteSpace(x.Direction))
                .ToList();

            // Row numbers are given after filtering, so they run 1, 2, 3 without gaps in log
            // order; the browser script uses them to restore that order.
            for (int i = 0; i < stats.Count; i++)
                stats[i].Index = i + 1;

            return stats;
        }

        /// <summary>
        /// Returns the newest session for an id, or null when no start line with that id has been
        /// seen.
        /// </summary>
        private static SessionStat GetLatestSession(Dictionary<string, SessionStat> latestSessionsById, string id)
        {
            SessionStat session;
            return latestSessionsById.TryGetValue(id, out session) ? session : null;
        }

        /// <summary>
        /// Finds the plate on the candidate line "Res &lt;bestIndex&gt;: ... plate = X, score ="
        /// and returns it trimmed, or an empty string when no such line exists.
        /// </summary>
        private static string GetBestPlate(string message, string bestIndex)
        {
            // Without Singleline, "." stops at line breaks, so the plate is taken from the same
            // line as its "Res" label; the leading anchor makes "Res 1" only match at a line
            // start, not inside "Res 11".
            Match match = Regex.Match(
                message,
                @"(?:^|\r?\n)\s*Res\s+" + Regex.Escape(bestIndex) + @":.*?\bplate\s*=\s*(?<plate>.*?),\s*score\s*=",
                RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["plate"].Value.Trim() : "";
        }

        /// <summary>
        /// Only the first reply recorded for a session is kept; later success or failure lines for
        /// it are ignored, as are lines with no session.
        /// </summary>
        private static void SetApiResponse(SessionStat session, DateTime time, string response, bool success)
        {
            if (session == null || session.ApiReturnTime.HasValue)
                return;

            session.ApiReturnTime = time;
            session.ApiResult = FormatApiResult(response, success);
        }

        /// <summary>
        /// Only the first speech for a session is kept, and a null session is ignored, so callers
        /// can pass an unresolved session without checking.
        /// </summary>
        private static void SetSpeechResult(SessionStat session, DateTime speakTime, DateTime? audioDownloadTime, string text)
        {
            if (session == null || session.HasSpeak)
                return;

            session.HasSpeak = true;
            session.SpeakTime = speakTime;
            session.AudioDownloadTime = audioDownloadTime;
            session.SpeakText = (text ?? "").Trim();
        }

        /// <summary>
        /// Builds the table's API result text: a statusCode and a message found in the response
        /// give "200 — OK" for {"statusCode":200,"message":"OK"}; without a status code, a failure
        /// gives "Lỗi — " plus the message and a success gives the message alone; with no message
        /// field the raw text is used.
        /// </summary>
        private static string FormatApiResult(string response, bool success)
        {
            string raw = (response ?? "").Trim();
            Match codeMatch = Regex.Match(raw, @"""statusCode""\s*:\s*(?<value>\d+)", RegexOptions.IgnoreCase);
            Match messageMatch = Regex.Match(raw, @"""message""\s*:\s*""(?<value>(?:\\.|[^""])*)""", RegexOptions.IgnoreCase);
            string message = messageMatch.Success
                ? DecodeJsonValue(messageMatch.Groups["value"].Value)
                : raw;

            // A found status code is shown as is, whether the call was logged as success or
            // failure.
            if (codeMatch.Success)
                return codeMatch.Groups["value"].Value + " — " + message;

            return success ? message : "Lỗi — " + message;
        }

        /// <summary>
        /// Undoes only escaped quotes and escaped backslashes in the message text; other JSON
        /// escapes are left as written.
        /// </summary>
        private static string DecodeJsonValue(string value)
        {
            return (value ?? "").Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Maps in or vao to "Vào" and out or ra to "Ra", ignoring case; anything else gives an
        /// empty string, which the session filter treats as no direction.
        /// </summary>
        private static string FormatDirection(string value)
        {
            if (string.Equals(value, "in", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "vao", StringComparison.OrdinalIgnoreCase))
            {
                return "Vào";
            }

            if (string.Equals(value, "out", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "ra", StringComparison.OrdinalIgnoreCase))
            {
                return "Ra";
            }

            return "";
        }

        /// <summary>
        /// Shows a time with its offset in seconds from the session start, or a dash when either is
        /// missing.
        /// </summary>
        private static string FormatTimeline(DateTime? time, DateTime? startTime)
        {
            if (!time.HasValue || !startTime.HasValue)
                return "—";

            double deltaSeconds = (time.Value - startTime.Value).TotalSeconds;
            double daySeconds = TimeSpan.FromDays(1).TotalSeconds;
            // The offset is folded into ±12 hours, so a start at 23:59:59.000 and an event at
            // 00:00:01.000 on the same date give -86398 s, which the % keeps and the check below
            // turns into +2.000s; gaps over 12 hours are therefore shown as the nearer way round
            // the clock.
            deltaSeconds = deltaSeconds % daySeconds;
            if (deltaSeconds > TimeSpan.FromHours(12).TotalSeconds)
                deltaSeconds -= daySeconds;
            else if (deltaSeconds < -TimeSpan.FromHours(12).TotalSeconds)
                deltaSeconds += daySeconds;

            // A "+" is added to non-negative offsets so the text always has a sign the browser
            // sort pattern accepts; negative values already carry "-".
            string sign = deltaSeconds >= 0 ? "+" : "";
            return time.Value.ToString("HH:mm:ss.fff") + " (" + sign + deltaSeconds.ToString("0.000", CultureInfo.InvariantCulture) + "s)";
        }

        /// <summary>
        /// Blank or whitespace-only values show as an em dash so empty cells stay visible.
        /// </summary>
        private static string ValueOrDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "—" : value;
        }

        /// <summary>
        /// Every dynamic value in the pages passes through here; null becomes an empty string
        /// before encoding.
        /// </summary>
        private static string H(string value)
        {
            return WebUtility.HtmlEncode(value ?? "");
        }

        /// <summary>
        /// Creates the controller on first access and returns the same instance afterwards.
        /// </summary>
        public static WebLogController Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new WebLogController();
                return _instance;
            }
        }

        /// <summary>
        /// One parsed log record; Time is the requested date plus the header's time of day, and
        /// Message is the trimmed text after the header line.
        /// </summary>
        private class LogEntry
        {
            public DateTime Time { get; set; }
            public string File { get; set; }
            public int Line { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Timings and values gathered for one session; a null time means that step was never seen
        /// in the log.
        /// </summary>
        private class SessionStat
        {
            public int Index { get; set; }
            public string SessionId { get; set; }
            public DateTime? StartTime { get; set; }
            public DateTime? EndTime { get; set; }
            public DateTime? AnalyticsTime { get; set; }
            public DateTime? DirectionTime { get; set; }
            public DateTime? SendApiTime { get; set; }
            public DateTime? ApiReturnTime { get; set; }
            public bool HasSpeak { get; set; }
            public DateTime? SpeakTime { get; set; }
            public DateTime? AudioDownloadTime { get; set; }
            /// <summary>
            /// Strings start empty rather than null, so the IsNullOrWhiteSpace checks in
            /// BuildSessionStats decide whether a value has been set yet.
            /// </summary>
            public string LicensePlate { get; set; } = "";
            public string Direction { get; set; } = "";
            public string ApiResult { get; set; } = "";
            public string SpeakText { get; set; } = "";
        }
    }
}
