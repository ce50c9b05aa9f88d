/*
 * Lets API controllers return a view model whose validation result is reset and then refilled from
 * the current ModelState errors.
 */
using AM.Web.ViewModels;
using Microsoft.AspNetCore.Mvc;

namespace AM.Web.Controllers.Api
{
    public abstract class AmBaseController : Controller
    {
        internal IActionResult ReturnObjectResult(AmViewModelBase model)
        {
            model.RequestState.ValidationResult.Reset();
            model.RequestState.ValidationResult.AddErrors(ModelState);

            return new ObjectResult(model);
        }
    }
}
