/*
 * Picks the concrete variable model for JSON: an object with an uploadInfo key, even one set to
 * null, becomes AmImportedFileVariableModel, and any other object becomes AmVariableModel.
 */
using System;
using AM.Web.Models;
using AM.Web.Models.Variables;
using Newtonsoft.Json.Linq;

namespace AM.Web.Utilities.Json
{
	public class AmVariableModelConverter : JsonCreationConverter<AmVariableModel>
	{
		private const string UploadInfoPropertyName = "uploadInfo";

		protected override AmVariableModel Create(Type objectType, JObject jObject)
		{
			if (jObject[UploadInfoPropertyName] != null)
			{
				return new AmImportedFileVariableModel();
			}

			return new AmVariableModel();
		}
	}
}
