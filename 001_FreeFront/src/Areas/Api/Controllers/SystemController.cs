/*
 * Exposes one endpoint that logs a shutdown notice and asks the host to stop the application. The
 * whole controller carries the AuthorizeAPI attribute with the admin role.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using FreeFront.Areas.Api.Models;
using FreeFront.Controllers;
using FreeFront.DataBase;
using FreeFront.Models;
using FreeFront.Attributes;
using FreeFront.Services;
using Asp.Versioning;

using Microsoft.AspNetCore.DataProtection;

namespace FreeFront.Areas.Api.Controllers;

/// <summary>
/// Управление системой
/// </summary>
[Area("api")]
[ApiVersion("1.0")]
[ApiController]
[Route("api/v{version:apiVersion}/system")]
[Produces("application/json")]
[AuthorizeAPI(UserRoles.admin)]
public class SystemController : _MyController
{
    IWebHostEnvironment env;
    AppDbContext db;
    IServiceCollection services;
    IHostApplicationLifetime applicationLifetime;

    public SystemController(IWebHostEnvironment _env, AppDbContext _db, IServiceCollection _services, IHostApplicationLifetime _applicationLifetime)
    {
        env = _env;
        db = _db;
        services = _services;
        applicationLifetime = _applicationLifetime;
    }

    /// <summary>
    /// Остановить приложение
    /// </summary>
    [HttpGet]
    [Route("appstop")]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(ErrorMessage), 401)]
    public IActionResult AppStop()
    {
        // Logged before the stop request so the entry is written while the application is still
        // running.
        LogService.Add("Остановка приложения...", LogType.Info, "System");
        // Requests a graceful host shutdown and returns without waiting, so the 200 response can
        // still be sent.
        applicationLifetime.StopApplication();
        return Ok();
    }
}
