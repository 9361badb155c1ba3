/*
 * Serves the application's log files from the Logs folder under the content path. Get returns the
 * text of one day's log, and GetLogsFiles lists the log names that are available. Each name in
 * that list has no extension, so it can be passed back as the date argument of Get.
 */
using System;
using System.IO;
using System.Linq;
using Asp.Versioning;
using FreeFront.Plugins.Bridge;
using Microsoft.AspNetCore.Mvc;

namespace FreeFront.Logs;

[ApiController]
[Area("api")]
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/plugins/logs")]
public class LogsController : ControllerBase
{
	/// <summary>
	/// Injected through the constructor and not used by either endpoint.
	/// </summary>
	IPluginService ps;
    IApplicationService appSvc;

	public LogsController(IPluginService _ps, IApplicationService _appSvc)
	{
	    ps = _ps;
        appSvc = _appSvc;
    }

    [HttpGet("get")]
    public IActionResult Get(string date)
    {
        // With no date given, the file name comes from today's short date in the current culture,
        // with any slashes turned into dots.
        string fileName = Path.Combine(appSvc.GetContentPath, "Logs", DateTime.Now.ToShortDateString().Replace("/", ".") + ".log");

        if (!string.IsNullOrEmpty(date))
        {
            // Path.GetFileName drops any directory part of the date, so the lookup stays a single
            // file name inside Logs.
            fileName = Path.Combine(appSvc.GetContentPath, "Logs", Path.GetFileName(date) + ".log");
        }

        if (System.IO.File.Exists(fileName))
        {
            // Trailing newlines are trimmed so the reply does not end in an empty line.
            return Ok(System.IO.File.ReadAllText(fileName).TrimEnd('\n'));
        }
        else
        {
            // A missing file still returns 200, with a single line of time;level;message;source.
            return Ok(DateTime.Now.ToLongTimeString() + ";Error;Файл лога не найден или ещё не был создан;System");
        }
    }

    [HttpGet("getlogsfiles")]
    public IActionResult GetLogsFiles()
    {
        var dinfo = new DirectoryInfo(Path.Combine(appSvc.GetContentPath, "Logs"));

        string resultString = string.Empty;

        FileInfo[] Files = dinfo.GetFiles();
        if (Files.Any())
        {
            foreach (FileInfo fi in Files)
            {
                if (fi.Extension == ".log")
                {
                    // The names are joined with commas and no leading comma, and the result is an
                    // empty string when there are no .log files.
                    if (resultString == string.Empty)
                    {
                        resultString += fi.Name.Replace(".log", string.Empty);
                    }
                    else
                    {
                        resultString += "," + fi.Name.Replace(".log", string.Empty);
                    }

                }
            }
        }

        return Ok(resultString);
    }
}
