/*
 * Contract for opening a given URI synchronously, with no result returned.
 */
namespace NorveTix.Client.Infrastructure;

public interface ISystemBrowserLauncher
{
    void Open(Uri uri);
}
