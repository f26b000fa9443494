/*
 * Contract with one parameterless call signalling that Windows internet settings changed.
 */
namespace NorveTix.Client.Infrastructure;

internal interface IWindowsInternetSettingsNotifier
{
    void NotifyChanged();
}
