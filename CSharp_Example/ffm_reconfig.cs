/*
 * Starts CW output at 1 GHz for 2 seconds, then retunes the running channel to 2 GHz without
 * closing the device, and runs for 10 seconds more. The retune repeats only tx_config_ffm, the
 * output enable, channel_start and the bus trigger. The CW stream, trigger action and port from
 * the first pass are not configured again. Returns 0 once the device is open, whatever the later
 * statuses are.
 */
using System;

using static h2_api;

namespace CSharp_Example
{
    class ffm_reconfig
    {
        public int Example()
        {
            int status = 0;
            IntPtr device = IntPtr.Zero;
            device_info info = new device_info();
            channel[] enabledChannels = new channel[MAXCHANNELS];
            // Enumerate connected USB devices and open the first one.
            device_info[] deviceInfos = new device_info[8];
            uint deviceCount = 0;
            status = device_list_usb(deviceInfos, ref deviceCount);
            Common.PrintStatus("device_list_usb", status);
            ushort channelMask = deviceInfos[0].chn;
            status = device_open_usb(
                0,
                channelMask,
                ref device,
                enabledChannels,
                ref info);
            Common.PrintStatus("device_open_usb", status);
            if (status == 0) Console.WriteLine("Device opened.");
            if (device == IntPtr.Zero) return status == 0 ? -1 : status;

            channel tx = enabledChannels[0];

            // Initial fixed-frequency CW configuration.
            double frequency = 1e9;
            float attenuation = -10;
            status = tx_config_ffm(ref tx, frequency, attenuation);
            Common.PrintStatus("tx_config_ffm", status);

            tx_stream stream1 = new tx_stream();
            stream1.state = STATE_ON; stream1.mode = TX_CW; stream1.fc_offset = 0.0; stream1.phase_offset = 0.0f;
            stream_trigger trigger1 = new stream_trigger(); trigger1.source = TRIGGER_SOURCE_BUS; trigger1.response_count = -1;
            status = tx_config_stream(ref tx, 0, ref stream1, ref trigger1);
            Common.PrintStatus("tx_config_stream", status);

            status = channel_config_trigger(ref tx, 0, TRIGGER_ACTION_SWEEP);
            Common.PrintStatus("channel_config_trigger", status);
            ushort rfOutputPort = 0;
            status = channel_config_port(ref tx, rfOutputPort);
            Common.PrintStatus("channel_config_port", status);

            status = tx_config_output(ref tx, ON, OFF);
            Common.PrintStatus("tx_config_output", status);

            status = channel_start(ref tx);
            Common.PrintStatus("channel_start", status);
            status = channel_bus_trigger(ref tx, 1);
            Common.PrintStatus("channel_bus_trigger", status);
            if (status == 0) Console.WriteLine("RF output started.");

            // Run the initial configuration for 2 seconds.
            System.Threading.Thread.Sleep(2000);

            // Reconfigure RF output frequency without closing the device.
            frequency = 2e9;
            // Only the frequency changes. The attenuation keeps its first value of -10.
            status = tx_config_ffm(ref tx, frequency, attenuation);
            Common.PrintStatus("tx_config_ffm(reconfigure)", status);

            // Re-enable RF output after reconfiguration.
            status = tx_config_output(ref tx, ON, OFF);
            Common.PrintStatus("tx_config_output", status);

            // channel_start is called a second time with no stop call in between.
            status = channel_start(ref tx);
            Common.PrintStatus("channel_start", status);
            status = channel_bus_trigger(ref tx, 1);
            Common.PrintStatus("channel_bus_trigger", status);
            if (status == 0) Console.WriteLine("RF output restarted.");

            // Run reconfigured output for 10 seconds.
            System.Threading.Thread.Sleep(10000);

            // No waveform was downloaded, so shutdown uses the default flags and does not clear
            // waveforms.
            Common.ShutdownDevice(ref tx, ref device);
            return 0;
        }
    }
}
