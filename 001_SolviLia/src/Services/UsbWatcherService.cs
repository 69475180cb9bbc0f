/*
 * Singleton that watches WMI deletion events for Plug and Play devices. From each removed device
 * it pulls a COM port name and raises BoardsLost with the BoardManager connections using that
 * port. EnsureStarted and Stop are serialized by a lock, and Stop allows a later restart.
 */
using System;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows;

namespace SolviLia.Services;

public sealed class UsbWatcherService
{
    static readonly UsbWatcherService _instance = new();
    public static UsbWatcherService Instance => _instance;

    private readonly object _lock = new();
    private ManagementEventWatcher? _watcher;

    public event Action<System.Collections.Generic.IReadOnlyList<BoardConnection>>? BoardsLost;

    private UsbWatcherService() { }   // singleton — no external construction

    public void EnsureStarted()
    {
        try
        {
            lock (_lock)
            {
                // A second call while the watcher runs does nothing.
                if (_watcher != null) return;
                // WithinInterval=1s: WMI polls for removed PnP devices once per second.
                var query = new WqlEventQuery(
                    "__InstanceDeletionEvent",
                    TimeSpan.FromSeconds(1),
                    "TargetInstance ISA 'Win32_PnPEntity'");
                _watcher = new ManagementEventWatcher(query);
                _watcher.EventArrived += OnEventArrived;
                _watcher.Start();
            }
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }

    public void Stop()
    {
        try
        {
            lock (_lock)
            {
                if (_watcher == null) return;
                _watcher.Stop();
                _watcher.Dispose();
                _watcher = null;
            }
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }

    private void OnEventArrived(object sender, EventArrivedEventArgs e)
    {
        try
        {
            // Fires on a WMI background thread.
            var target = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            string? name = target?["Name"] as string;
            if (name == null) return;

            // Takes the first "COM" followed by digits anywhere in the device name. For example,
            // "USB Serial Device (COM7)" gives "COM7".
            var match = Regex.Match(name, @"COM\d+", RegexOptions.IgnoreCase);
            if (!match.Success) return;

            string portName = match.Value.ToUpper();
            // ToList takes a snapshot of the matching connections at the moment of the event.
            var affected = BoardManager.Instance.Connections
                .Where(c => string.Equals(c.Serial.PortName, portName,
                                          StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Raised only when a matching connection exists. Handlers run on the WMI background
            // thread.
            if (affected.Count > 0)
                BoardsLost?.Invoke(affected.AsReadOnly());
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }
}
