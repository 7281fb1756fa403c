/*
 * Streams I/Q samples in real time at 50 MSPS on a 1 GHz carrier. Instead of downloading a
 * waveform, it sends the same sine buffer 1000 times with tx_send_stream after the channel has
 * been started and triggered. The buffer is 2500000 points, which is 0.05 s at 50 MSPS, so the
 * loop submits about 50 s of samples. Returns 0 once the device is open.
 */
using System;

using static h2_api;

namespace CSharp_Example
{
    class ffm_stream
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

            double sampleRate = 5e7;

            // Build the IQ data for sending a 0.05 s sine wave.
            short[] iqData = Common.GenerateSine();

            channel tx = enabledChannels[0];

            // Configure RF output power for a 1 GHz waveform.
            double frequency = 1e9;
            float attenuation = -10;
            status = tx_config_ffm(ref tx, frequency, attenuation);
            Common.PrintStatus("tx_config_ffm", status);

            // Configure realtime IQ sending at 50 MSPS.
            tx_stream stream = new tx_stream();
            // In TX_REALTIME mode the rate comes from realtime_srate, so no waveform pointers are
            // set.
            stream.state = STATE_ON; stream.mode = TX_REALTIME; stream.fc_offset = 0.0; stream.phase_offset = 0.0f; stream.realtime_srate = sampleRate;
            stream_trigger trigger = new stream_trigger(); trigger.source = TRIGGER_SOURCE_BUS; trigger.response_count = -1;
            status = tx_config_stream(ref tx, 0, ref stream, ref trigger);
            Common.PrintStatus("tx_config_stream", status);

            // Use software trigger and select output port 0.
            status = channel_config_trigger(ref tx, 0, TRIGGER_ACTION_SWEEP);
            Common.PrintStatus("channel_config_trigger", status);
            ushort rfOutputPort = 0;
            status = channel_config_port(ref tx, rfOutputPort);
            Common.PrintStatus("channel_config_port", status);

            // Enable RF output and start baseband streaming.
            status = tx_config_output(ref tx, ON, ON);
            Common.PrintStatus("tx_config_output", status);

            status = channel_start(ref tx);
            Common.PrintStatus("channel_start", status);
            status = channel_bus_trigger(ref tx, 1);
            Common.PrintStatus("channel_bus_trigger", status);
            if (status == 0) Console.WriteLine("RF output started.");

            // Loop for 1000 times, each sending 0.05 s of sine wave.
            for (int i = 0; i < 1000; i++)
            {
                // The count is in I/Q points, 2500000 for each send. A failed send is printed and
                // the loop continues.
                status = tx_send_stream(ref tx, 0, iqData, (uint)(iqData.Length / 2));
                Common.PrintStatus("tx_send_stream", status);
            }

            Common.ShutdownDevice(ref tx, ref device);
            return 0;
        }
    }
}
