using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using SelriLio.Models;
using Serilog;

namespace SelriLio.Audio;

/// <summary>
/// The microphones (WASAPI capture endpoints) and the one in use. The user's choice is kept while
/// its device is unplugged: the system default stands in, and the choice returns with the device.
/// Windows reports added, removed and re-defaulted endpoints, so the list follows them on its own.
/// </summary>
public sealed class AudioDeviceManager : IDisposable
{
    private readonly object _lock = new();
    private readonly NotificationClient _notificationClient;
    // Only for the change notifications: it is created on the UI thread, and the device objects cannot be
    // called from another thread, so every other call makes its own enumerator on the thread it runs on.
    private readonly MMDeviceEnumerator _enumerator;
    private string? _preferredId;

    public AudioDeviceManager()
    {
        _notificationClient = new NotificationClient(this);
        _enumerator = new MMDeviceEnumerator();
        _enumerator.RegisterEndpointNotificationCallback(_notificationClient);
        RefreshDevices();
    }

    public AudioDevice? CurrentDevice { get; private set; }

    public IReadOnlyList<AudioDevice> AvailableDevices { get; private set; } = [];

    public event Action? DevicesChanged;

    /// <summary>Raised with the new device's id when the device in use changes.</summary>
    public event Action<string>? DeviceSwitched;

    public void RefreshDevices()
    {
        AudioDevice? switchedTo;
        lock (_lock)
        {
            using var enumerator = new MMDeviceEnumerator();
            string? defaultId = null;
            if (enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
            {
                using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
                defaultId = defaultDevice.ID;
            }
            var devices = new List<AudioDevice>();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                using (device)
                    devices.Add(new AudioDevice { Id = device.ID, Name = device.FriendlyName, IsDefault = device.ID == defaultId, IsActive = true });
            }
            AvailableDevices = devices;
            var next = devices.FirstOrDefault(d => d.Id == _preferredId)
                ?? devices.FirstOrDefault(d => d.IsDefault)
                ?? devices.FirstOrDefault();
            switchedTo = next is not null && next.Id != CurrentDevice?.Id ? next : null;
            CurrentDevice = next;
        }
        Log.Information("Audio devices: {Count} microphone(s), using {Name}", AvailableDevices.Count, CurrentDevice?.Name ?? "none");
        DevicesChanged?.Invoke();
        if (switchedTo is not null)
            DeviceSwitched?.Invoke(switchedTo.Id);
    }

    /// <summary>
    /// Chooses the device to use. It raises no DevicesChanged: the settings page calls this when
    /// it rebuilds its list on that event.
    /// </summary>
    public void SetDevice(string id)
    {
        AudioDevice? device;
        lock (_lock)
        {
            _preferredId = id;
            device = AvailableDevices.FirstOrDefault(d => d.Id == id);
            if (device is null || device.Id == CurrentDevice?.Id)
                return;
            CurrentDevice = device;
        }
        Log.Information("Audio device switched to {Name}", device.Name);
        DeviceSwitched?.Invoke(id);
    }

    /// <summary>A fresh endpoint for the device in use; null when none is selected or it is no longer active.</summary>
    public MMDevice? GetCurrentMmDevice()
    {
        var id = CurrentDevice?.Id;
        if (id is null)
            return null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDevice(id);
            if (device.State == DeviceState.Active)
                return device;
            device.Dispose();
            return null;
        }
        catch (COMException ex)
        {
            // An unplugged device is no longer found.
            Log.Warning(ex, "Audio device {Id} is not available", id);
            return null;
        }
    }

    /// <summary>
    /// Starts over with a new enumerator and fresh endpoint objects, for a device that keeps failing; the
    /// recorder tears its capture down first and re-arms after. No endpoint object outlives the call that
    /// made it, so there is nothing else to drop.
    /// </summary>
    public void HardReset() => RefreshDevices();

    /// <summary>The microphone's level, 0 to 1; 0 when it cannot be read.</summary>
    public float GetInputVolume()
    {
        try
        {
            using var device = GetCurrentMmDevice();
            return device?.AudioEndpointVolume.MasterVolumeLevelScalar ?? 0f;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read the microphone level");
            return 0f;
        }
    }

    public void SetInputVolume(float volume)
    {
        try
        {
            using var device = GetCurrentMmDevice();
            if (device is not null)
                device.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(volume, 0f, 1f);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not set the microphone level");
        }
    }

    /// <summary>Windows calls the notifications on its own thread and they must not block, so the refresh runs elsewhere.</summary>
    private void OnEndpointsChanged() => Task.Run(() =>
    {
        try
        {
            RefreshDevices();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Refreshing audio devices failed");
        }
    });

    public void Dispose()
    {
        lock (_lock)
        {
            _enumerator.UnregisterEndpointNotificationCallback(_notificationClient);
            _enumerator.Dispose();
        }
    }

    private sealed class NotificationClient(AudioDeviceManager owner) : IMMNotificationClient
    {
        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => owner.OnEndpointsChanged();

        public void OnDeviceAdded(string pwstrDeviceId) => owner.OnEndpointsChanged();

        public void OnDeviceRemoved(string deviceId) => owner.OnEndpointsChanged();

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            // Windows reports each role separately; one refresh per capture change is enough.
            if (flow == DataFlow.Capture && role == Role.Console)
                owner.OnEndpointsChanged();
        }

        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
        }
    }
}
