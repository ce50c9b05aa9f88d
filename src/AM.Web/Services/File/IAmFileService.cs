/*
 * Asynchronous upload from an HTTP request with file details, plus deletion of stored and
 * temporary items by string id.
 */
using AM.Web.Models.File;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace AM.Web.Services.File
{
    public interface IAmFileService
    {
        Task Upload(HttpRequest request, UploadFileDetails uploadFileDetails);
        Task Delete(string id);
        Task DeleteTemporaryItem(string id);
    }
}
