using System.Web.Http;
using System.Net.Http;
using System.Net;
using SCIM.Scheduler;

namespace SCIM.Controllers
{
    public class CheckUpdatesController : ApiController
    {
        public HttpResponseMessage GET()
        {            
            Utility u = new Utility();
            u.CheckUpdates();
            return Request.CreateResponse(HttpStatusCode.OK);
        }
    }
}
