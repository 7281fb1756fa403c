using System;
using System.Threading;

namespace CSharp_Example
{
    /// <summary>
    /// Sweeps a CW tone from 1e9 to 2e9 on channel 0 of the first USB device for 10 s, with no
    /// waveform download. Statuses are only printed; it returns 0 once the device is open.
    /// </summary>
    class fscan_cw
    {
        public int Example()
        {
            int res = 0;
            IntPtr dev_hdl = IntPtr.Zero;
            h2_api.device_info dev_info = new h2_api.device_info();
            h2_api.channel[] ch = new h2_api.channel[h2_api.MAXCHANNELS];

            h2_api.channel tx_chn;
            double start_fc = 1e9;
            double stop_fc = 2e9;
            // The span divided by freq_step is (2e9 - 1e9) / 100e6 = 10.
            double freq_step = 100e6;
            float start_pwr = -10.0F;
            float dwell_time = 0.01F;
            h2_api.tx_stream stream = new h2_api.tx_stream();
            h2_api.stream_trigger controller = new h2_api.stream_trigger();
            ushort port;
            const int PORT_COUNT = h2_api.MAXCHANNELS;

            h2_api.device_info[] dev_infos = new h2_api.device_info[PORT_COUNT];
            uint dev_cnt = 0;
            res = h2_api.device_list_usb(dev_infos, ref dev_cnt);
            Common.PrintStatus("device_list_usb", res);
            ushort chn = dev_infos[0].chn; // Channel is specific to device but not used currently.
            res = h2_api.device_open_usb(0, chn, ref dev_hdl, ch, ref dev_info);
            Common.PrintStatus("device_open_usb", res);
            if (res == 0) Console.WriteLine("Device opened.");
            if (dev_hdl == IntPtr.Zero) return res == 0 ? -1 : res;

            tx_chn = ch[0];

            res = h2_api.tx_config_fscan(ref tx_chn, start_fc, stop_fc, freq_step, start_pwr, dwell_time);
            Common.PrintStatus("tx_config_fscan", res);

            // The stream carries no waveform list, so its count and pointers keep their defaults,
            // and the mode is TX_CW rather than TX_PLAYBACK.
            stream.state = h2_api.STATE_ON;
            stream.mode = h2_api.TX_CW;
            stream.fc_offset = 0;
            stream.phase_offset = 0;

            controller.source = h2_api.TRIGGER_SOURCE_BUS;
            controller.response_count = -1;
            res = h2_api.tx_config_stream(ref tx_chn, 0, ref stream, ref controller);
            Common.PrintStatus("tx_config_stream", res);

            // The CW scans pair TRIGGER_ACTION_SWEEP here with modulation OFF below, where most
            // playback files use TRIGGER_ACTION_HOP and ON.
            res = h2_api.channel_config_trigger(ref tx_chn, 0, h2_api.TRIGGER_ACTION_SWEEP);
            Common.PrintStatus("channel_config_trigger", res);

            port = 0;
            res = h2_api.channel_config_port(ref tx_chn, port);
            Common.PrintStatus("channel_config_port", res);
            res = h2_api.tx_config_output(ref tx_chn, h2_api.ON, h2_api.OFF);
            Common.PrintStatus("tx_config_output", res);

            res = h2_api.channel_start(ref tx_chn);
            Common.PrintStatus("channel_start", res);

            res = h2_api.channel_bus_trigger(ref tx_chn, 1);
            Common.PrintStatus("channel_bus_trigger", res);
            if (res == 0) Console.WriteLine("RF output started.");

            // One bus trigger starts the output, which then runs for 10 s before shutdown.
            Thread.Sleep(10 * 1000);
            Common.ShutdownDevice(ref tx_chn, ref dev_hdl, false, false);
            return 0;
        }
    }
}
