using System;
using System.Threading;

namespace CSharp_Example
{
    /// <summary>
    /// Steps the power of a fixed 1e9 CW tone from -30 to -10 on channel 0 for 10 s, with no
    /// waveform download. Statuses are only printed; it returns 0 once the device is open.
    /// </summary>
    class lscan_cw
    {
        public int Example()
        {
            int res = 0;
            IntPtr dev_hdl = IntPtr.Zero;
            h2_api.device_info dev_info = new h2_api.device_info();
            h2_api.channel[] ch = new h2_api.channel[h2_api.MAXCHANNELS];

            h2_api.channel tx_chn;
            double fc = 1e9;
            float start_pwr = -30.0F;
            float stop_pwr = -10.0F;
            // (-10 - (-30)) / 1.0 = 20 steps. At a dwell_time of 0.01 each, one pass spans 20 ×
            // 0.01 = 0.2 in dwell_time's units.
            float pwr_step = 1.0F;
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

            res = h2_api.tx_config_lscan(ref tx_chn, fc, start_pwr, stop_pwr, pwr_step, dwell_time);
            Common.PrintStatus("tx_config_lscan", res);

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

            res = h2_api.channel_config_trigger(ref tx_chn, 0, h2_api.TRIGGER_ACTION_SWEEP);
            Common.PrintStatus("channel_config_trigger", res);

            port = 0;
            res = h2_api.channel_config_port(ref tx_chn, port);
            Common.PrintStatus("channel_config_port", res);
            // Modulation OFF here matches the other CW scan, while the playback files pass ON.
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
