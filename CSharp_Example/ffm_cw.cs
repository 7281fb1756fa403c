using System;

using static h2_api;

namespace CSharp_Example
{
    /// <summary>
    /// Outputs a 1 GHz CW tone for 10 seconds from the first channel of the first USB device.
    /// </summary>
    class ffm_cw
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
            // Opens every channel the first listed device reports.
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

            // Configure a single fixed-frequency CW output.
            double frequency = 1e9;
            float attenuation = -10;
            status = tx_config_ffm(ref tx, frequency, attenuation);
            Common.PrintStatus("tx_config_ffm", status);

            tx_stream stream = new tx_stream();
            // TX_CW is given no waveform or sample rate here, so only the tx_config_ffm settings
            // shape the output.
            stream.state = STATE_ON; stream.mode = TX_CW; stream.fc_offset = 0.0; stream.phase_offset = 0.0f;
            stream_trigger trigger = new stream_trigger(); trigger.source = TRIGGER_SOURCE_BUS; trigger.response_count = -1;
            status = tx_config_stream(ref tx, 0, ref stream, ref trigger);
            Common.PrintStatus("tx_config_stream", status);

            status = channel_config_trigger(ref tx, 0, TRIGGER_ACTION_SWEEP);
            Common.PrintStatus("channel_config_trigger", status);
            ushort port = 0;
            status = channel_config_port(ref tx, port);
            Common.PrintStatus("channel_config_port", status);

            // Output is enabled before channel_start, and the bus trigger fires only after the
            // channel has started.
            status = tx_config_output(ref tx, ON, OFF);
            Common.PrintStatus("tx_config_output", status);

            status = channel_start(ref tx);
            Common.PrintStatus("channel_start", status);
            status = channel_bus_trigger(ref tx, 1);
            Common.PrintStatus("channel_bus_trigger", status);
            if (status == 0) Console.WriteLine("RF output started.");

            // Continue CW output for 10 seconds.
            System.Threading.Thread.Sleep(10000);

            // Turns output off and closes the device. No waveform was downloaded, so nothing is
            // cleared.
            Common.ShutdownDevice(ref tx, ref device);
            // Once the device is open, returns 0 whatever the device calls reported; failures
            // appear only in the printed status.
            return 0;
        }
    }
}
