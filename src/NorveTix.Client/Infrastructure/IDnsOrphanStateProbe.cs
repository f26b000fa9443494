/*
 * Reports through one synchronous yes-or-no call whether orphaned DNS state exists.
 */
namespace NorveTix.Client.Infrastructure;

internal interface IDnsOrphanStateProbe
{
    bool Exists();
}
