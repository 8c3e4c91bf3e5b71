using System.Threading.Tasks;
using System.Web.Http;
using System.Net;
using System.Net.Http;

using SCIM.Models;

namespace SCIM.Controllers
{
    public class HelpLinkController : ApiController
    {
        public async Task<HttpResponseMessage> Get(string id)
        {
            return Request.CreateResponse(HttpStatusCode.OK, "");
        }
    }
}
