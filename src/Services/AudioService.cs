/*
 * Lists wave input and output devices by index and product name, and plays a short test tone on a
 * chosen output device. If enumeration fails, the error is logged by exception type and the
 * devices gathered before the failure are still returned. TestAudio returns as soon as playback
 * starts and hands stopping and disposing the player to a background task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Garbenia.Services;

public class AudioDevice
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;

    public override string ToString() => Name;
}

public class AudioService
{
    private readonly LogService _log;
    public AudioService(LogService log) => _log = log;

    public List<AudioDevice> GetInputDevices()
    {
        var devices = new List<AudioDevice>();
        try
        {
            // Indexes run from 0 to DeviceCount - 1, and that index is what TestAudio receives as
            // its output device number.
            for (int n = 0; n < WaveIn.DeviceCount; n++)
            {
                var caps = WaveIn.GetCapabilities(n);
                devices.Add(new AudioDevice { Index = n, Name = caps.ProductName });
            }
        }
        catch (Exception ex)
        {
            _log.Error($"Error enumerating input devices: {ex.GetType().Name}");
        }
        return devices;
    }

    public List<AudioDevice> GetOutputDevices()
    {
        var devices = new List<AudioDevice>();
        try
        {
            for (int n = 0; n < WaveOut.DeviceCount; n++)
            {
                var caps = WaveOut.GetCapabilities(n);
                devices.Add(new AudioDevice { Index = n, Name = caps.ProductName });
            }
        }
        catch (Exception ex)
        {
            _log.Error($"Error enumerating output devices: {ex.GetType().Name}");
        }
        return devices;
    }

    public bool TestAudio(int outputDeviceIndex)
    {
        WaveOut? output = null;
        try
        {
            output = new WaveOut { DeviceNumber = outputDeviceIndex };
            // A mono 440 Hz sine at an 8000 Hz sample rate, cut to 500 ms by Take so the provider
            // ends on its own.
            var tone = new OffsetSampleProvider(new SignalGenerator(8000, 1)
            {
                Frequency = 440,
                Type = SignalGeneratorType.Sin
            })
            {
                Take = TimeSpan.FromMilliseconds(500)
            };
            output.Init(tone);
            output.Play();
            // Not awaited: the caller gets true once playback starts, and any later stop error is
            // only logged.
            _ = FinishTestAsync(output);
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"Audio test failed: {ex.GetType().Name}");
            output?.Dispose();
            return false;
        }
    }

    private async Task FinishTestAsync(WaveOut output)
    {
        try
        {
            // Waits 600 ms, 100 ms longer than the 500 ms tone, so the tone can finish before
            // Stop.
            await Task.Delay(600).ConfigureAwait(false);
            // Disposes the player when the block exits, even if Stop throws.
            using var _ = output;
            output.Stop();
        }
        catch (Exception ex)
        {
            _log.Error($"Stop audio test: {ex.GetType().Name}");
        }
    }
}
