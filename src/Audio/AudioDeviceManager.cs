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
    private MMDeviceEnumerator _enumerator;
    private string? _preferredId;

    public AudioDeviceManager()
    {
        _notificationClient = new NotificationClient(this);
        _enumerator = CreateEnumerator();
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
            var defaultId = _enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                ? _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console).ID
                : null;
            var devices = _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(d => new AudioDevice { Id = d.ID, Name = d.FriendlyName, IsDefault = d.ID == defaultId, IsActive = true })
                .ToList();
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
        lock (_lock)
        {
            try
            {
                var device = _enumerator.GetDevice(id);
                return device.State == DeviceState.Active ? device : null;
            }
            catch (COMException ex)
            {
                // An unplugged device is no longer found.
                Log.Warning(ex, "Audio device {Id} is not available", id);
                return null;
            }
        }
    }

    /// <summary>
    /// Drops every endpoint object this process holds and starts over with a new enumerator, for a
    /// device that keeps failing; the recorder tears its capture down first and re-arms after.
    /// </summary>
    public void HardReset()
    {
        lock (_lock)
        {
            _enumerator.UnregisterEndpointNotificationCallback(_notificationClient);
            _enumerator.Dispose();
            _enumerator = CreateEnumerator();
        }
        RefreshDevices();
    }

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

    private MMDeviceEnumerator CreateEnumerator()
    {
        var enumerator = new MMDeviceEnumerator();
        enumerator.RegisterEndpointNotificationCallback(_notificationClient);
        return enumerator;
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
