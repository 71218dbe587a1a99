/*
 * Declares app lifecycle tracking: a background flag, a refresh, and a RuntimeHealth snapshot.
 */
namespace DictionaryCatalog;

public interface IAppLifecycleMonitor
{
    bool IsBackgrounded { get; }

    void SetBackgrounded(bool backgrounded);

    void Refresh();

    RuntimeHealth CaptureState();
}
