/*
 * Plays a pulse waveform on channel 0 of the first USB device while its power steps from -30 to
 * -10 at a fixed 1e9 carrier. The level scan is set on ch[0] by reference, and tx_chn is copied
 * from that element afterwards. The pulse is cleared and downloaded, referenced from a one-entry
 * pinned stream at 125e6, and linked to the channel with trigger action HOP. After port 0 and
 * output are enabled and the channel is started, 100 bus triggers are sent 100 ms apart before
 * shutdown.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace CSharp_Example
{
    class lscan_playback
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
            // A zero handle ends the method with the open status, or with -1 if that status was 0.
            if (dev_hdl == IntPtr.Zero) return res == 0 ? -1 : res;

            h2_api.channel tx_chn;
            short[] iq_data;
            double fc = 1e9;
            float start_pwr = -30.0F;
            float stop_pwr = -10.0F;
            // The span divided by the step is (-10 - (-30)) / 1.0 = 20, with a dwell of 0.01 at
            // each level.
            float pwr_step = 1.0F;
            float dwell_time = 0.01F;
            ushort wave_id = 0;
            h2_api.tx_stream stream;
            h2_api.stream_trigger controller;
            ushort port;

            iq_data = Common.GeneratePulse(0.5);
            // tx_config_lscan receives ch[0] itself by reference. tx_chn is copied only after this
            // call, so it reflects whatever the call left in that element.
            res = h2_api.tx_config_lscan(ref ch[0], fc, start_pwr, stop_pwr, pwr_step, dwell_time);
            Common.PrintStatus("tx_config_lscan", res);
            tx_chn = ch[0];

            // You have to clear existing waveforms before downloading new
            // waveforms unless you plan to emit more than one sequence in a
            // loop. In this case you don’t need to clear the existing waveforms.
            res = h2_api.tx_clear_waveform(ref dev_hdl);
            Common.PrintStatus("tx_clear_waveform", res);

            // The count passed is half the number of shorts in iq_data. For example, 2000 shorts
            // give 1000.
            res = h2_api.tx_download_waveform(ref dev_hdl, iq_data, (uint)iq_data.Length / 2, ref wave_id);
            Common.PrintStatus("tx_download_waveform", res);
            // Each list holds one element, matching waveforms = 1. They are pinned so their
            // addresses, stored in the stream, cannot move during tx_config_stream.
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
                // call, even if it throws.
                if (waveform_hdl.IsAllocated) waveform_hdl.Free();
                if (repeat_hdl.IsAllocated) repeat_hdl.Free();
                if (srate_hdl.IsAllocated) srate_hdl.Free();
            }

            // Need to explicitly specify the connection of the tx controller to the RF output.
            // Without this the tx controller will not be triggered therefore no output from the DAC
            res = h2_api.channel_config_trigger(ref tx_chn, 0, h2_api.TRIGGER_ACTION_HOP);
            Common.PrintStatus("channel_config_trigger", res);

            port = 0;
            res = h2_api.channel_config_port(ref tx_chn, port);
            Common.PrintStatus("channel_config_port", res);
            res = h2_api.tx_config_output(ref tx_chn, h2_api.ON, h2_api.ON);
            Common.PrintStatus("tx_config_output", res);

            res = h2_api.channel_start(ref tx_chn);
            Common.PrintStatus("channel_start", res);
            // The loop sends 100 triggers with a 100 ms sleep after each, about 10000 ms in all.
            // The start message depends only on the first trigger's status.
            for (int ii = 0; ii < 100; ii++)
            {
                res = h2_api.channel_bus_trigger(ref tx_chn, 1);
                Common.PrintStatus("channel_bus_trigger", res);
                if (ii == 0 && res == 0) Console.WriteLine("RF output started.");
                Thread.Sleep(100);
            }
            // The method returns 0 here whatever the statuses printed above were.
            Common.ShutdownDevice(ref tx_chn, ref dev_hdl, true, false);

            return 0;
        }
    }
}
