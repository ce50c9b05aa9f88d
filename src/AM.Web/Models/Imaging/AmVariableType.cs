/*
 * Types a variable can take, with Undefined first as the zero default.
 */
namespace AM.Web.Models.Imaging
{
    public enum AmVariableType
    {
        Undefined,
        String,
        Boolean,
        List,
        File,
        Folder,
        Credentials,
        Password,
        ImportedFile,
        ImportedFolder,
        ActiveDirectoryObject
    }
}
