/*
 * Lists the kinds of target an upload can go to.
 */
namespace SolviLix.AppManagement
{
    public enum EUploadTarget
    {
        Release,
        Patch,
        Nightly,
        Pdb,
        File
    }
}
