/*
 * Returns the version from the injected provider as a JSON object at GET api/version, and answers
 * 400 with the exception message if reading it throws.
 */
using Microsoft.AspNetCore.Mvc;
using FentaTor.DicomAgent.Infrastructure.Common;

namespace FentaTor.DicomAgent.Web.Controllers
{
    [Route("api/version")]
    public class VersionController : Controller
    {
        private readonly IVersionProvider _versionProvider;

        public VersionController(IVersionProvider versionProvider)
        {
            this._versionProvider = versionProvider;
        }

        [HttpGet]
        public ActionResult GetVersion()
        {
            try
            {
                // The anonymous object serializes as a single "version" property.
                return new OkObjectResult(new { version = _versionProvider.Version });
            }
            catch (System.Exception e)
            {
                return new BadRequestObjectResult(e.Message);
            }
        }
    }
}
