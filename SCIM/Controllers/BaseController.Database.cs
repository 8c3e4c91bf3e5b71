/*
 * Base controller whose derived controllers each get a CoreContext field, plus a connection string
 * and a source database name read from AppSettings.AppConfigurations each time a controller
 * instance is constructed.
 */
using SCIM.Models;
using SCIM.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Data.SQLite;
using Newtonsoft.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using CoreLibrary;
using Microsoft.AspNetCore.SignalR;

namespace SCIM.Controllers
{
    [Route("v1/[controller]")]
    public class BaseController : Controller
    {
        public CoreContext Context1;
        public string connectionString = AppSettings.AppConfigurations.GetConnectionString();
        public string sourceDatabase = AppSettings.AppConfigurations.GetSourceDatabase();

    }
}
