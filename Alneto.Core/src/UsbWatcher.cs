using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Alneto.Core;

/// <summary>
/// Polls for removable drives and scans new ones once.
///
/// Polling needs no message window, and a poll catches surprise removal too
/// (the drive simply stops being listed).
/// </summary>
public sealed class UsbWatcher : IDisposable
{
    private readonly UsbScanner _scanner;
    private readonly Action<RemovableDrive> _onInserted;
    private readonly Action<UsbScanResult> _onResult;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _loop;

    public UsbWatcher(UsbScanner scanner, Action<RemovableDrive> onInserted, Action<UsbScanResult> onResult, TimeSpan interval)
    {
        _scanner = scanner;
        _onInserted = onInserted;
        _onResult = onResult;

        var known = SafeList(Array.Empty<RemovableDrive>());
        _loop = Task.Run(() => Loop(known, interval, _cts.Token));
    }

    /// <summary>
    /// A listing failure (a drive vanishing mid-query) must not kill the watcher: the
    /// drives in <paramref name="onError"/> stay known, and the next tick gets a fresh answer.
    /// </summary>
    private IReadOnlyList<RemovableDrive> SafeList(IReadOnlyList<RemovableDrive> onError)
    {
        try
        {
            return _scanner.ListDrives();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return onError;
        }
    }

    private void Loop(IReadOnlyList<RemovableDrive> known, TimeSpan interval, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !ct.WaitHandle.WaitOne(interval))
        {
            var now = SafeList(known);

            foreach (var drive in UsbScanner.NewDrives(known, now))
            {
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                _onInserted(drive);
                try
                {
                    _onResult(_scanner.Scan(drive));
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException)
                {
                    // One bad scan must not end monitoring; it is reported as failed and the next drive still gets one.
                    _onResult(new UsbScanResult(DateTimeOffset.UtcNow, drive, UsbVerdict.Failed,
                        Array.Empty<string>(), Array.Empty<string>(), "Defender could not scan the drive: " + ChangeJournal.FirstLine(ex.Message)));
                }
            }

            known = now;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
            // An error ending the loop is not a failure when disposing.
        }
        _cts.Dispose();
    }
}
