/*
 * Answers the default Index action by returning the static HTML file under apps/am in the web
 * root.
 */
using AM.Web.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace AM.Web.Controllers
{
    public class HomeController : Controller
    {
        public IActionResult Index()
        {
            return new VirtualFileResult("~/apps/am/index.html", "text/html");
        }
    }
}
