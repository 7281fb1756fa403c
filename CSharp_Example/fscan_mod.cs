/*
 * Plays a generated AM waveform during a frequency scan on channel 0 of the first USB device. The
 * AM profile is initialised, given a 100e3 rate, 50.0 depth and sine shape, and configured.
 * mod_generate_stream then turns it into a native IQ buffer and a sample rate. That buffer goes
 * through Common.ExtendIqToMinimum before it is downloaded. The stream plays it at the generated
 * rate, the channel is set to sweep on its trigger, and one bus trigger starts output for 10 s.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace CSharp_Example
{
    class fscan_mod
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
            // No "Device opened." line is printed in this file. A missing handle returns the open
            // status, or -1 if that status was 0.
            if (dev_hdl == IntPtr.Zero) return res == 0 ? -1 : res;

            h2_api.channel tx_chn = ch[0];

            // mod_init_am fills _amConfig before rate, depth and shape are set, so those three
            // values are the ones mod_config_am receives. am_status is passed for that call to
            // write into.
            h2_mod.am_profile _amConfig = new h2_mod.am_profile();
            h2_mod.am_profile am_status = new h2_mod.am_profile();
            h2_mod.mod_init_am(ref dev_hdl, ref _amConfig);
            _amConfig.rate = 100e3;
            _amConfig.depth = 50.0;
            _amConfig.shape = h2_mod.MOD_SHAPE_SINE;

            res = h2_mod.mod_config_am(ref dev_hdl, ref _amConfig, ref am_status);
            Common.PrintStatus("mod_config_am", res);

            IntPtr ptr = IntPtr.Zero;
            int data_len = 0;
            double sampleRate = 0;
            int symbol_length = 0;
            // symbol_length is 0. sampleRate starts at 0, so if this call leaves it unchanged, the
            // check below rejects it.
            res = h2_mod.mod_generate_stream(ref dev_hdl, symbol_length, ref ptr, ref data_len, ref sampleRate);
            Common.PrintStatus("mod_generate_stream", res);

            // The second argument is twice data_len, and the third is 128 × 1024 = 131072. For
            // example, data_len 1000 gives 2000.
            short[] iq_data = Common.ExtendIqToMinimum(ptr, data_len * 2, 128 * 1024);

            // This check runs whatever status mod_generate_stream printed. An empty array or a
            // rate of 0 or below shuts the device down and returns -1 before any scan is
            // configured.
            if (iq_data.Length == 0 || sampleRate <= 0.0)
            {
                Console.Error.WriteLine("[ERROR] Invalid modulation IQ data.");
                Common.ShutdownDevice(ref tx_chn, ref dev_hdl, true, false);
                return -1;
            }

            double start_fc = 1e9;
            double stop_fc = 1.5e9;
            double freq_step = 100e6;
            float start_pwr = -10.0F;
            float dwell_time = 1.0F;

            // The span divided by freq_step is (1.5e9 - 1e9) / 100e6 = 5.
            res = h2_api.tx_config_fscan(ref tx_chn, start_fc, stop_fc, freq_step, start_pwr, dwell_time);
            Common.PrintStatus("tx_config_fscan", res);

            ushort wave_id = 0;
            res = h2_api.tx_clear_waveform(ref dev_hdl);
            Common.PrintStatus("tx_clear_waveform", res);

            res = h2_api.tx_download_waveform(ref dev_hdl, iq_data, (uint)iq_data.Length / 2, ref wave_id);
            Common.PrintStatus("tx_download_waveform", res);

            short[] waveform_ids = new short[] { (short)wave_id };
            int[] repeats = new int[] { -1 };
            // The playback rate here is the one returned by mod_generate_stream, not a fixed
            // value.
            double[] srates = new double[] { sampleRate };
            GCHandle waveform_hdl = GCHandle.Alloc(waveform_ids, GCHandleType.Pinned);
            GCHandle repeat_hdl = GCHandle.Alloc(repeats, GCHandleType.Pinned);
            GCHandle srate_hdl = GCHandle.Alloc(srates, GCHandleType.Pinned);
            try
            {
                h2_api.tx_stream stream = new h2_api.tx_stream();
                stream.state = h2_api.STATE_ON;
                stream.mode = h2_api.TX_PLAYBACK;
                stream.fc_offset = 0;
                stream.phase_offset = 0;
                // The count is taken from the id array's length, which is 1, so it always matches
                // the pinned arrays.
                stream.waveforms = (short)waveform_ids.Length;
                stream.waveform = waveform_hdl.AddrOfPinnedObject();
                stream.repeat = repeat_hdl.AddrOfPinnedObject();
                stream.playback_srate = srate_hdl.AddrOfPinnedObject();

                h2_api.stream_trigger controller_trigger = new h2_api.stream_trigger();
                controller_trigger.source = h2_api.TRIGGER_SOURCE_BUS;
                controller_trigger.response_count = -1;
                res = h2_api.tx_config_stream(ref tx_chn, 0, ref stream, ref controller_trigger);
                Common.PrintStatus("tx_config_stream", res);
            }
            finally
            {
                // The handles are freed right after tx_config_stream, so the stream's addresses
                // stay pinned only during that call.
                if (waveform_hdl.IsAllocated) waveform_hdl.Free();
                if (repeat_hdl.IsAllocated) repeat_hdl.Free();
                if (srate_hdl.IsAllocated) srate_hdl.Free();
            }

            // Unlike the other playback files, this one uses TRIGGER_ACTION_SWEEP here, as the CW scans
            // do.
            res = h2_api.channel_config_trigger(ref tx_chn, 0, h2_api.TRIGGER_ACTION_SWEEP);
            Common.PrintStatus("channel_config_trigger", res);

            ushort port;
            port = 0;
            res = h2_api.channel_config_port(ref tx_chn, port);
            Common.PrintStatus("channel_config_port", res);
            res = h2_api.tx_config_output(ref tx_chn, h2_api.ON, h2_api.ON);
            Common.PrintStatus("tx_config_output", res);

            res = h2_api.channel_start(ref tx_chn);
            Common.PrintStatus("channel_start", res);

            // One bus trigger is sent, then the method waits 10 × 1000 = 10000 ms before shutdown.
            res = h2_api.channel_bus_trigger(ref tx_chn, 1);
            Common.PrintStatus("channel_bus_trigger", res);

            Thread.Sleep(10 * 1000);
            Common.ShutdownDevice(ref tx_chn, ref dev_hdl, true, false);
            return 0;
        }
    }
}
