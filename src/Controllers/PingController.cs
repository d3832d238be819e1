/*
 * Answers GET requests on "ping" with HTTP 200 and logs each call, so callers can check that the
 * service responds; the response object comes from the inherited HttpStatusResult helper.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net;

namespace FENREZA.Licensing.Agent.Controllers
{
    [ApiController]
    public class PingController : BaseController
    {
        private readonly ILogger<PingController> _logger;

        public PingController(Controller controller, IConfiguration configuration, IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory) : base(configuration, httpClientFactory, controller, loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<PingController>();
        }

        [HttpGet]
        [Route("ping")]
        public IActionResult Ping()
        {
            _logger.LogInformation("Ping called");
            return HttpStatusResult(HttpStatusCode.OK);
        }
    }
}
