/*
 * Two transmit devices play the same downloaded sine on channel 0: device 0 is opened over USB and
 * carries 990e6, and device 1 is opened over Ethernet and carries 1010e6. The steps run in a fixed
 * order for both devices: clock, carrier, waveform download, stream, trigger action, port and
 * output, then start. Only after both channels have started is a single bus trigger sent, and it
 * goes to device 0. Device 0's stream waits on the bus, while device 1's waits on its external
 * rising-edge input. After 10 s both devices are shut down, device 1 first.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace CSharp_Example
{
    class ffm_multi_dev_sync
    {
        /// <summary>
        /// Each status is only printed, and later steps run even after a failure. Once USB device 0
        /// is open, the method returns 0.
        /// </summary>
        public int Example()
        {
            int res = 0;
            IntPtr dev_hdl0 = IntPtr.Zero;
            IntPtr dev_hdl1 = IntPtr.Zero;
            h2_api.device_info dev_info0 = new h2_api.device_info();
            h2_api.device_info dev_info1 = new h2_api.device_info();
            // Each array is passed to its device's open call and read from afterwards, so the open
            // call supplies the channel elements; only element 0 of each is used.
            h2_api.channel[] ch0 = new h2_api.channel[h2_api.MAXCHANNELS];
            h2_api.channel[] ch1 = new h2_api.channel[h2_api.MAXCHANNELS];
            h2_api.channel tx_chn0, tx_chn1;
            short[] iq_data;
            // The two carriers are 20e6 apart, one on each side of 1000e6, and both use power 0.
            double fc0 = 990e6;
            double fc1 = 1010e6;
            float pwr0 = 0F;
            float pwr1 = 0F;
            ushort wave_id0 = 0;
            ushort wave_id1 = 0;
            const int PORT_COUNT = h2_api.MAXCHANNELS;

            // Only index 0 of this list is read, whatever count device_list_usb writes into
            // dev_cnt.
            h2_api.device_info[] dev_info = new h2_api.device_info[PORT_COUNT];
            uint dev_cnt = 0;
            res = h2_api.device_list_usb(dev_info, ref dev_cnt);
            ushort dev0_chn = dev_info[0].chn; // Channel is specific to device but not used currently.
            res = h2_api.device_open_usb(0, dev0_chn, ref dev_hdl0, ch0, ref dev_info0);
            Common.PrintStatus("device0_open_usb", res);
            if (res == 0) Console.WriteLine("Device 0 opened.");
            // A zero handle ends the method here. A failed open returns its own status, and an
            // open that reported 0 but gave no handle returns -1.
            if (dev_hdl0 == IntPtr.Zero) return res == 0 ? -1 : res;

            // Device 1 is opened over Ethernet from the fixed setting built on this line. Its
            // status is only printed, and the steps below use dev_hdl1 either way.
            h2_api.eth_setting device1_setting = h2_api.CreateEthSetting(0xC0, 0xA8, 0x01, 0x64, 5000, 5000);
            res = h2_api.device_open_eth(ref device1_setting, 0x0001, out dev_hdl1, ch1, out dev_info1);
            Common.PrintStatus("device1_open_eth", res);
            if (res == 0) Console.WriteLine("Device 1 opened.");

            // Channel 0 of each device carries that device's carrier, stream and output for the
            // rest of the method.
            tx_chn0 = ch0[0];
            tx_chn1 = ch1[0];

            // Both devices get the same 100e6 value: device 0 keeps its internal reference and
            // puts it out, device 1 takes the external one.
            res = h2_api.device_config_clock(ref dev_hdl0, h2_api.REF_INT, 100e6, h2_api.REF_OUT_ON);
            Common.PrintStatus("device_config_clock(device0)", res);
            res = h2_api.device_config_clock(ref dev_hdl1, h2_api.REF_EXT, 100e6, h2_api.REF_OUT_OFF);
            Common.PrintStatus("device_config_clock(device1)", res);

            // One sine array is generated and then downloaded to both devices, so both play the
            // same samples.
            iq_data = Common.GenerateSine();
            res = h2_api.tx_config_ffm(ref tx_chn0, fc0, pwr0);
            Common.PrintStatus("tx_config_ffm(device0)", res);
            res = h2_api.tx_config_ffm(ref tx_chn1, fc1, pwr1);
            Common.PrintStatus("tx_config_ffm(device1)", res);

            // Each device's waveform memory is cleared just before its download. Unlike the
            // downloads, these two calls have no status printed.
            h2_api.tx_clear_waveform(ref dev_hdl0);
            h2_api.tx_clear_waveform(ref dev_hdl1);
            // The sample count passed is half the number of shorts in iq_data, using integer
            // division. For example, 2000 shorts give a count of 1000.
            res = h2_api.tx_download_waveform(ref dev_hdl0, iq_data, (uint)(iq_data.Length / 2), ref wave_id0);
            Common.PrintStatus("tx_download_waveform(device0)", res);
            res = h2_api.tx_download_waveform(ref dev_hdl1, iq_data, (uint)(iq_data.Length / 2), ref wave_id1);
            Common.PrintStatus("tx_download_waveform(device1)", res);

            // The id, repeat and rate arrays each hold one element, matching waveforms = 1. They
            // are pinned so the garbage collector cannot move them while their addresses are
            // stored in stream0.
            short[] waveform_ids0 = new short[] { (short)wave_id0 };
            int[] repeats0 = new int[] { -1 };
            double[] srates0 = new double[] { 125e6 };
            GCHandle waveform_hdl0 = GCHandle.Alloc(waveform_ids0, GCHandleType.Pinned);
            GCHandle repeat_hdl0 = GCHandle.Alloc(repeats0, GCHandleType.Pinned);
            GCHandle srate_hdl0 = GCHandle.Alloc(srates0, GCHandleType.Pinned);
            try
            {
                h2_api.tx_stream stream0 = new h2_api.tx_stream
                {
                    state = h2_api.STATE_ON,
                    mode = h2_api.TX_PLAYBACK,
                    fc_offset = 0,
                    phase_offset = 0,
                    waveforms = 1,
                    waveform = waveform_hdl0.AddrOfPinnedObject(),
                    repeat = repeat_hdl0.AddrOfPinnedObject(),
                    playback_srate = srate_hdl0.AddrOfPinnedObject()
                };
                // Device 0's stream uses the bus as its source, while device 1's below uses the
                // external trigger input. Only device 0 receives the bus trigger later.
                h2_api.stream_trigger controller_trigger0 = new h2_api.stream_trigger
                {
                    source = h2_api.TRIGGER_SOURCE_BUS,
                    response_count = -1
                };
                res = h2_api.tx_config_stream(ref tx_chn0, 0, ref stream0, ref controller_trigger0);
                Common.PrintStatus("tx_config_stream(device0)", res);
            }
            finally
            {
                // The handles are freed in finally as soon as tx_config_stream returns or throws.
                // This means the addresses in stream0 stay pinned only for the length of that
                // call.
                if (waveform_hdl0.IsAllocated) waveform_hdl0.Free();
                if (repeat_hdl0.IsAllocated) repeat_hdl0.Free();
                if (srate_hdl0.IsAllocated) srate_hdl0.Free();
            }

            // Device 1 gets the same one-entry lists at 125e6, but they are built and pinned
            // separately for its own tx_config_stream call.
            short[] waveform_ids1 = new short[] { (short)wave_id1 };
            int[] repeats1 = new int[] { -1 };
            double[] srates1 = new double[] { 125e6 };
            GCHandle waveform_hdl1 = GCHandle.Alloc(waveform_ids1, GCHandleType.Pinned);
            GCHandle repeat_hdl1 = GCHandle.Alloc(repeats1, GCHandleType.Pinned);
            GCHandle srate_hdl1 = GCHandle.Alloc(srates1, GCHandleType.Pinned);
            try
            {
                h2_api.tx_stream stream1 = new h2_api.tx_stream
                {
                    state = h2_api.STATE_ON,
                    mode = h2_api.TX_PLAYBACK,
                    fc_offset = 0,
                    phase_offset = 0,
                    waveforms = 1,
                    waveform = waveform_hdl1.AddrOfPinnedObject(),
                    repeat = repeat_hdl1.AddrOfPinnedObject(),
                    playback_srate = srate_hdl1.AddrOfPinnedObject()
                };
                h2_api.stream_trigger controller_trigger1 = new h2_api.stream_trigger
                {
                    source = h2_api.TRIGGER_SOURCE_EXTERNAL_RISING_EDGE,
                    response_count = -1
                };
                res = h2_api.tx_config_stream(ref tx_chn1, 0, ref stream1, ref controller_trigger1);
                Common.PrintStatus("tx_config_stream(device1)", res);
            }
            finally
            {
                if (waveform_hdl1.IsAllocated) waveform_hdl1.Free();
                if (repeat_hdl1.IsAllocated) repeat_hdl1.Free();
                if (srate_hdl1.IsAllocated) srate_hdl1.Free();
            }

            // Both channels get trigger action HOP on index 0, which is the same index each passed
            // to tx_config_stream.
            res = h2_api.channel_config_trigger(ref tx_chn0, 0, h2_api.TRIGGER_ACTION_HOP);
            Common.PrintStatus("channel_config_trigger(device0)", res);
            res = h2_api.channel_config_trigger(ref tx_chn1, 0, h2_api.TRIGGER_ACTION_HOP);
            Common.PrintStatus("channel_config_trigger(device1)", res);

            // Only device 0 has a trigger output configured, sourced from TRIGGER_SOURCE_XPPS.
            h2_api.device_trigger_out trigger_out = new h2_api.device_trigger_out
            {
                state = h2_api.ON,
                source = h2_api.TRIGGER_SOURCE_XPPS,
                negative_pulse = h2_api.OFF
            };
            res = h2_api.device_config_trigger_out(ref dev_hdl0, ref trigger_out);
            Common.PrintStatus("device_config_trigger_out", res);

            // Both channels use port 0, and both output flags are switched ON before either
            // channel is started.
            ushort port = 0;
            res = h2_api.channel_config_port(ref tx_chn0, port);
            Common.PrintStatus("channel_config_port(device0)", res);
            res = h2_api.tx_config_output(ref tx_chn0, h2_api.ON, h2_api.ON);
            Common.PrintStatus("tx_config_output(device0)", res);
            res = h2_api.channel_config_port(ref tx_chn1, port);
            Common.PrintStatus("channel_config_port(device1)", res);
            res = h2_api.tx_config_output(ref tx_chn1, h2_api.ON, h2_api.ON);
            Common.PrintStatus("tx_config_output(device1)", res);

            // Both channels are started first, so the bus trigger below is sent only after both
            // start calls have returned.
            res = h2_api.channel_start(ref tx_chn0);
            Common.PrintStatus("channel_start(device0)", res);
            res = h2_api.channel_start(ref tx_chn1);
            Common.PrintStatus("channel_start(device1)", res);

            // After a 1 ms pause, one bus trigger goes to device 0's channel only. The success
            // message depends only on the status of this one call.
            Thread.Sleep(1);
            res = h2_api.channel_bus_trigger(ref tx_chn0, 1);
            Common.PrintStatus("channel_bus_trigger(device0)", res);
            if (res == 0) Console.WriteLine("Synchronized playback started.");

            // Output runs for 10 × 1000 = 10000 ms. Device 1 is then shut down before device 0,
            // with the same two flags for each.
            Thread.Sleep(10 * 1000);
            Common.ShutdownDevice(ref tx_chn1, ref dev_hdl1, true, false);
            Common.ShutdownDevice(ref tx_chn0, ref dev_hdl0, true, false);
            return 0;
        }
    }
}
