// Stands in for the host program's UI event delegates, which no registry serves.
namespace Kies.Interface.MainUI
{
    public delegate void CrashDataHandler(object sender);
    public delegate void CrashDataHandlerMore(object sender, string filePath, ulong current);
}
