/*
 * Opens the first USB device, loads IQ data and a playback rate with Common.LoadIqWav, and plays
 * that data during a frequency scan from 1e9 to 2e9 on channel 0 at -20. Unlike the other scan
 * files, every channel call here passes ch[0] itself by reference rather than a copy. The loaded
 * rate goes into the one-entry pinned stream lists, and trigger action HOP links the stream to the
 * channel. Then 100 bus triggers sent 100 ms apart keep it running for about 10 s before shutdown.
 */
using System;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;

namespace CSharp_Example
{
    class fscan_wav_playback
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
            if (dev_hdl == IntPtr.Zero) return res == 0 ? -1 : res;

            // Load Waveform from File 
            string filepath = "filepath";
            // LoadIqWav receives the path and this rate as set here, and returns the samples and
            // the playback rate through its out parameters.
            double rate = -1.0;
            short[] iq_data = null;
            double playbackSRate = 0;

            // If loading fails, channel 0 is shut down and -1 is returned before any scan or
            // waveform setup. Only this and a failed open return nonzero.
            if (!Common.LoadIqWav(filepath, rate, out iq_data, out playbackSRate))
            {
                // This early shutdown passes false as the third argument, where the shutdown at
                // the end of the method passes true.
                Common.ShutdownDevice(ref ch[0], ref dev_hdl, false, false);
                return -1;
            }

            double start_fc = 1e9;
            double stop_fc = 2e9;
            double freq_step = 100e6;
            float start_pwr = -20.0F;
            float dwell_time = 0.1F;
            // (2e9 - 1e9) / 100e6 = 10. dwell_time here is 0.1, ten times the 0.01 used by the
            // other fscan playback files.
            res = h2_api.tx_config_fscan(ref ch[0], start_fc, stop_fc, freq_step, start_pwr, dwell_time);
            Common.PrintStatus("tx_config_fscan", res);

            ushort wave_id = 0;
            res = h2_api.tx_clear_waveform(ref dev_hdl);
            Common.PrintStatus("tx_clear_waveform", res);

            // The count passed is half the number of shorts loaded. For example, 2000 shorts give
            // 1000.
            res = h2_api.tx_download_waveform(ref dev_hdl, iq_data, (uint)iq_data.Length / 2, ref wave_id);
            Common.PrintStatus("tx_download_waveform", res);

            short[] waveform_ids = new short[] { (short)wave_id };
            int[] repeats = new int[] { -1 };
            // The playback rate is the one the loader returned, not a fixed 125e6.
            double[] srates = new double[] { playbackSRate };
            GCHandle waveform_hdl = GCHandle.Alloc(waveform_ids, GCHandleType.Pinned);
            GCHandle repeat_hdl = GCHandle.Alloc(repeats, GCHandleType.Pinned);
            GCHandle srate_hdl = GCHandle.Alloc(srates, GCHandleType.Pinned);
            try
            {
                h2_api.tx_stream tx_st = new h2_api.tx_stream();
                tx_st.state = h2_api.STATE_ON;
                tx_st.mode = h2_api.TX_PLAYBACK;
                tx_st.fc_offset = 0;
                tx_st.phase_offset = 0;
                tx_st.waveforms = 1;
                tx_st.waveform = waveform_hdl.AddrOfPinnedObject();
                tx_st.repeat = repeat_hdl.AddrOfPinnedObject();
                tx_st.playback_srate = srate_hdl.AddrOfPinnedObject();

                h2_api.stream_trigger controller_trigger = new h2_api.stream_trigger();
                controller_trigger.source = h2_api.TRIGGER_SOURCE_BUS;
                controller_trigger.response_count = -1;
                res = h2_api.tx_config_stream(ref ch[0], 0, ref tx_st, ref controller_trigger);
                Common.PrintStatus("tx_config_stream", res);
            }
            finally
            {
                // The handles are freed in finally, so the addresses in tx_st stay pinned only
                // while tx_config_stream runs.
                if (waveform_hdl.IsAllocated) waveform_hdl.Free();
                if (repeat_hdl.IsAllocated) repeat_hdl.Free();
                if (srate_hdl.IsAllocated) srate_hdl.Free();
            }

            // Trigger action HOP is set on index 0, matching the index passed to tx_config_stream.
            res = h2_api.channel_config_trigger(ref ch[0], 0, h2_api.TRIGGER_ACTION_HOP);
            Common.PrintStatus("channel_config_trigger", res);

            ushort port;
            port = 0;
            res = h2_api.channel_config_port(ref ch[0], port);
            Common.PrintStatus("channel_config_port", res);
            res = h2_api.tx_config_output(ref ch[0], h2_api.ON, h2_api.ON);
            Common.PrintStatus("tx_config_output", res);

            res = h2_api.channel_start(ref ch[0]);
            Common.PrintStatus("channel_start", res);

            // The loop sends 100 triggers with a 100 ms sleep after each. The start message is
            // printed only if the first trigger succeeds.
            for (int ii = 0; ii < 100; ii++)
            {
                res = h2_api.channel_bus_trigger(ref ch[0], 1);
                Common.PrintStatus("channel_bus_trigger", res);
                if (ii == 0 && res == 0) Console.WriteLine("RF output started.");
                Thread.Sleep(100);
            }
            // Shutdown takes ch[0] by reference, the same element used by every call above.
            Common.ShutdownDevice(ref ch[0], ref dev_hdl, true, false);

            return 0;
        }
    }
}
