namespace SCIM.Controllers
{
    public partial class ContainersController : BaseController
    {
    }
}
