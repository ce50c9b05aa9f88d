/*
 * Marks a controller or action so that, before model binding runs, the form, jQuery-form and
 * form-file value providers are dropped from that request's provider list. The framework then does
 * not read the request body as form values, which leaves the body for the action to read itself.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace AM.Web.Utilities.FileUpload
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
	public class DisableFormValueModelBindingAttribute : Attribute, IResourceFilter
	{

		public void OnResourceExecuting(ResourceExecutingContext context)
		{
			var factories = context.ValueProviderFactories;
			var formValueProviderFactory =
				factories.OfType<FormValueProviderFactory>().FirstOrDefault();

			if (formValueProviderFactory != null)
			{
				// Only the first provider of each type is removed.
				factories.Remove(formValueProviderFactory);
			}

			var jQueryFormValueProviderFactory =
				factories.OfType<JQueryFormValueProviderFactory>().FirstOrDefault();

			if (jQueryFormValueProviderFactory != null)
			{
				factories.Remove(jQueryFormValueProviderFactory);
			}

			var formFileValueProviderFactory =
				factories.OfType<FormFileValueProviderFactory>().FirstOrDefault();

			if (formFileValueProviderFactory != null)
			{
				factories.Remove(formFileValueProviderFactory);
			}
		}

		public void OnResourceExecuted(ResourceExecutedContext context)
		{
		}
	}
}
