/*
 * Opens the first USB device, configures the scan on a copy of channel 0, and downloads one pulse
 * waveform. It then builds a one-entry playback stream around that waveform through pinned arrays
 * and links the stream to the channel with trigger action HOP. After port 0 and output are set and
 * the channel is started, 100 bus triggers are sent 100 ms apart. That gives roughly 100 × 100 =
 * 10000 ms of output before the device is shut down.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace CSharp_Example
{
    /// <summary>
    /// Repeats a downloaded pulse at 125e6 during a frequency scan from 1200e6 to 1400e6 on channel
    /// 0 of the first USB device. Statuses are only printed; it returns 0 once the device is open.
    /// </summary>
    class fscan_playback
    {
        public int Example()
        {
            int res = 0;
            IntPtr dev_hdl = IntPtr.Zero;
            h2_api.device_info dev_info = new h2_api.device_info();
            h2_api.channel[] ch = new h2_api.channel[h2_api.MAXCHANNELS];

            const int PORT_COUNT = h2_api.MAXCHANNELS;

            h2_api.device_info[] dev_infos = new h2_api.device_info[PORT_COUNT];
            uint dev_cnt = 0;
            res = h2_api.device_list_usb(dev_infos, ref dev_cnt);
            Common.PrintStatus("device_list_usb", res);
            ushort chn = dev_infos[0].chn; // Channel is specific to device but not used currently.
            res = h2_api.device_open_usb(0, chn, ref dev_hdl, ch, ref dev_info);
            Common.PrintStatus("device_open_usb", res);
            if (res == 0) Console.WriteLine("Device opened.");
            // A zero handle ends the method, returning the open status, or -1 if that status was
            // 0.
            if (dev_hdl == IntPtr.Zero) return res == 0 ? -1 : res;

            h2_api.channel tx_chn;
            short[] iq_data;
            double start_fc = 1200e6;
            double stop_fc = 1400e6;
            // The span divided by freq_step is (1400e6 - 1200e6) / 100e6 = 2.
            double freq_step = 100e6;
            float start_pwr = -10.0F;
            float dwell_time = 0.01F;
            ushort wave_id = 0;
            h2_api.tx_stream stream;
            h2_api.stream_trigger controller;
            ushort port;

            // The pulse comes from Common.GeneratePulse with the argument 0.5 and is downloaded
            // once.
            iq_data = Common.GeneratePulse(0.5);
            // tx_chn is copied from ch[0] before tx_config_fscan, and every later channel call in
            // this method uses tx_chn.
            tx_chn = ch[0];

            res = h2_api.tx_config_fscan(ref tx_chn, start_fc, stop_fc, freq_step, start_pwr, dwell_time);
            Common.PrintStatus("tx_config_fscan", res);

            // You have to clear existing waveforms before downloading new
            // waveforms unless you plan to emit more than one sequence in a
            // loop. In this case you don’t need to clear the existing waveforms.
            res = h2_api.tx_clear_waveform(ref dev_hdl);
            Common.PrintStatus("tx_clear_waveform", res);

            // The sample count passed is half the number of shorts in iq_data. For example, 2000
            // shorts give 1000.
            res = h2_api.tx_download_waveform(ref dev_hdl, iq_data, (uint)iq_data.Length / 2, ref wave_id);
            Common.PrintStatus("tx_download_waveform", res);

            // These one-element lists match waveforms = 1. They are pinned so their addresses stay
            // valid while they sit in the stream passed to tx_config_stream.
            short[] waveform_ids = new short[] { (short)wave_id };
            int[] repeats = new int[] { -1 };
            double[] srates = new double[] { 125e6 };
            GCHandle waveform_hdl = GCHandle.Alloc(waveform_ids, GCHandleType.Pinned);
            GCHandle repeat_hdl = GCHandle.Alloc(repeats, GCHandleType.Pinned);
            GCHandle srate_hdl = GCHandle.Alloc(srates, GCHandleType.Pinned);
            try
            {
                stream = new h2_api.tx_stream();
                stream.state = h2_api.STATE_ON;
                stream.mode = h2_api.TX_PLAYBACK;
                stream.fc_offset = 0;
                stream.phase_offset = 0;
                stream.waveforms = 1;
                stream.waveform = waveform_hdl.AddrOfPinnedObject();
                stream.repeat = repeat_hdl.AddrOfPinnedObject();
                stream.playback_srate = srate_hdl.AddrOfPinnedObject();

                controller = new h2_api.stream_trigger();
                controller.source = h2_api.TRIGGER_SOURCE_BUS;
                controller.response_count = -1;
                res = h2_api.tx_config_stream(ref tx_chn, 0, ref stream, ref controller);
                Common.PrintStatus("tx_config_stream", res);
            }
            finally
            {
                // The handles are freed in finally, so pinning lasts only for the tx_config_stream
                // call, even if that call throws.
                if (waveform_hdl.IsAllocated) waveform_hdl.Free();
                if (repeat_hdl.IsAllocated) repeat_hdl.Free();
                if (srate_hdl.IsAllocated) srate_hdl.Free();
            }

            // Trigger action HOP is set on index 0, the same index given to tx_config_stream; the
            // sweep files pass SWEEP here.
            res = h2_api.channel_config_trigger(ref tx_chn, 0, h2_api.TRIGGER_ACTION_HOP);
            Common.PrintStatus("channel_config_trigger", res);

            port = 0;
            res = h2_api.channel_config_port(ref tx_chn, port);
            Common.PrintStatus("channel_config_port", res);
            res = h2_api.tx_config_output(ref tx_chn, h2_api.ON, h2_api.ON);
            Common.PrintStatus("tx_config_output", res);

            res = h2_api.channel_start(ref tx_chn);
            Common.PrintStatus("channel_start", res);
            // The loop sends 100 triggers, each followed by a 100 ms sleep.
            for (int ii = 0; ii < 100; ii++)
            {
                res = h2_api.channel_bus_trigger(ref tx_chn, 1);
                Common.PrintStatus("channel_bus_trigger", res);
                // The start message appears only when the first trigger succeeds; later failures
                // show only in PrintStatus output.
                if (ii == 0 && res == 0) Console.WriteLine("RF output started.");
                Thread.Sleep(100);
            }

            // The method returns 0 here whatever the statuses printed above were.
            Common.ShutdownDevice(ref tx_chn, ref dev_hdl, true, false);
            return 0;

        }
    }
}
