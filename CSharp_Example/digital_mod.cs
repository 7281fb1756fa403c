/*
 * Plays a QPSK signal with root-raised-cosine filtering for about ten seconds on the first channel
 * of the first USB device in the list. Example opens the device and calls mod_open. It then
 * configures a digital modulation profile and generates an IQ stream whose length comes from the
 * configured PN order. Common.ExtendIqToMinimum pads the stream, the method downloads it as one
 * waveform and plays it through a bus-triggered stream. Every exit after the device opens goes
 * through Common.ShutdownDevice with its last argument set to true.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CSharp_Example
{
    class digital_mod
    {
        /// <summary>
        /// Returns 0 after playback and -1 when the IQ check fails. If no handle is obtained, it
        /// returns the open status, or -1 if that status was zero. Other results are only printed.
        /// </summary>
        public int Example()
        {
            int res = 0;
            IntPtr handle = IntPtr.Zero;
            h2_api.device_info h2Info = new h2_api.device_info();
            
            const int MAX_CHANNEL_COUNT = h2_api.MAXCHANNELS;
            h2_api.channel[] channels = new h2_api.channel[MAX_CHANNEL_COUNT];
            
            // list h2 device
            uint device_cnt = 0;
            h2_api.device_info[] device_infos = new h2_api.device_info[MAX_CHANNEL_COUNT];
            res = h2_api.device_list_usb(device_infos, ref device_cnt);
            Common.PrintStatus("device_list_usb", res);
            
            // open h2 device
            res = h2_api.device_open_usb(0, device_infos[0].chn, ref handle, channels, ref h2Info);
            Common.PrintStatus("device_open_usb", res);
            // A zero handle with a zero status still returns -1, so callers never see success
            // without a device.
            if (handle == IntPtr.Zero) return res == 0 ? -1 : res;
            
            h2_api.channel chantx = channels[0];
            
            // Capacity of 50 characters for the text that mod_open may write.
            StringBuilder errorString = new StringBuilder(50);
            res = h2_mod.mod_open(ref handle, errorString);
            Common.PrintStatus("mod_open", res);
            
            h2_mod.digitalmod_profile inputprofile = new h2_mod.digitalmod_profile();
            h2_mod.digitalmod_profile outputprofile = new h2_mod.digitalmod_profile();
            // Init runs first, so the eight assignments below take precedence over what it writes.
            h2_mod.mod_init_digitalmod(ref handle, ref inputprofile);
            
            inputprofile.digitalmod_type = h2_mod.MOD_DIGITAL_QPSK;
            // 12.8e6 symbols per second at 4 samples per symbol works out to 51.2e6 samples per
            // second of filtered output.
            inputprofile.symbolrate = 12.8e6;
            inputprofile.pn = 15;
            inputprofile.sequenceseed = 23;
            inputprofile.filter_type = h2_mod.MOD_FILTER_ROOT_RAISED_COSINE;
            inputprofile.filter_symbols   = 16;
            inputprofile.sps = 4;
            inputprofile.alpha = 0.35;
            res = h2_mod.mod_config_digitalmod(ref handle, ref inputprofile, ref outputprofile);
            Common.PrintStatus("mod_config_digitalmod", res);

            IntPtr iqData = IntPtr.Zero;
            int iqLength = 0;
            double iqSampleRate = 0.0;
            // Read from outputprofile, so the count follows the configured PN order. With pn 15 it
            // is 1 << 15 = 32768. A C# int shift uses only the low five bits of the count, so an
            // order of 31 gives a negative number and 32 gives 1.
            int Count = 1 << outputprofile.pn;
            res = h2_mod.mod_generate_stream(ref handle, Count, ref iqData, ref iqLength, ref iqSampleRate);
            Common.PrintStatus("mod_generate_stream", res);
            // iqLength * 2 converts samples to shorts, the inverse of the Length / 2 used at
            // download.
            short[] iqArray = Common.ExtendIqToMinimum(iqData, iqLength * 2, 131072);

            // Both empty IQ data and a non-positive rate end the run, because the rate is used
            // later as the playback rate.
            if (iqArray.Length == 0 || iqSampleRate <= 0)
            {
                Console.Error.WriteLine("[ERROR]  IQ .");
                Common.ShutdownDevice(ref chantx, ref handle, true, true);
                return -1;
            }

            double rfFrequency = 1e9;
            float rfLevel = -10.0f;
            res = h2_api.tx_config_ffm(ref chantx, rfFrequency, rfLevel);
            Common.PrintStatus("tx_config_ffm", res);
            
            ushort iqID = 0;

            res = h2_api.tx_clear_waveform(ref handle);
            Common.PrintStatus("tx_clear_waveform", res);

            // The cast applies before the division, so the array length is halved as an unsigned
            // value. For the non-negative lengths an array has, the result is the same.
            res = h2_api.tx_download_waveform(ref handle, iqArray, (uint)iqArray.Length/2, ref iqID);
            Common.PrintStatus("tx_download_waveform", res);
            
            // Setup stream tracetory
            short[]  iqIDs    = {(short)iqID};
            int[]    repeats  = {-1};
            double[] iqRates  = {iqSampleRate};
            
            // Pinning keeps the three array addresses valid while tx_config_stream reads them
            // through txStream.
            GCHandle handleIQIDs    = GCHandle.Alloc(iqIDs, GCHandleType.Pinned);
            GCHandle handleRepeats  = GCHandle.Alloc(repeats, GCHandleType.Pinned);
            GCHandle handleIQRates  = GCHandle.Alloc(iqRates, GCHandleType.Pinned);
            
            try
            {
                h2_api.tx_stream txStream = new h2_api.tx_stream();
                txStream.state       = h2_api.STATE_ON;
                txStream.mode        = h2_api.TX_PLAYBACK;
                txStream.fc_offset   = 0.0;     // used for AC Couple Non-Zero Fc
                txStream.phase_offset = 0.0f;    // used for AC Couple Non-Zero Fc
                // One entry each in the waveform, repeat and rate arrays.
                txStream.waveforms = (short)iqIDs.Length;     
                txStream.waveform  = handleIQIDs.AddrOfPinnedObject();    // IQIDs
                txStream.repeat    = handleRepeats.AddrOfPinnedObject();    // TX repeat count
                txStream.playback_srate = handleIQRates.AddrOfPinnedObject();
                
                h2_api.stream_trigger trigger = new h2_api.stream_trigger();
                trigger.source         = h2_api.TRIGGER_SOURCE_BUS;
                trigger.response_count = -1; // The number of measured response in a bus_trigger callback
                res = h2_api.tx_config_stream(ref chantx, 0, ref txStream, ref trigger);
                Common.PrintStatus("tx_config_stream", res);
            }
            finally
            {
                // Freed in finally so the pins are released even if configuration throws. The
                // txStream pointers are not valid afterward.
                if (handleIQIDs.IsAllocated)   handleIQIDs.Free();
                if (handleRepeats.IsAllocated) handleRepeats.Free();
                if (handleIQRates.IsAllocated) handleIQRates.Free();
            }

            // Set after the stream so that the trigger action applies to the stream just
            // configured.
            res = h2_api.channel_config_trigger(ref chantx, 0, h2_api.TRIGGER_ACTION_HOP);
            Common.PrintStatus("channel_config_trigger", res);
            
            // port value
            ushort portValue = 0x00;
            res = h2_api.channel_config_port(ref chantx, portValue);
            Common.PrintStatus("channel_config_port", res);
            
            // tx_config_output
            res = h2_api.tx_config_output(ref chantx, h2_api.ON, h2_api.ON);
            Common.PrintStatus("tx_config_output", res);
            
            // The channel starts before the one bus trigger that follows.
            res = h2_api.channel_start(ref chantx);
            Common.PrintStatus("channel_start", res);

            res = h2_api.channel_bus_trigger(ref chantx, 1);
            Common.PrintStatus("channel_bus_trigger", res);
            
            // Output runs only for this ten-second wait.
            Thread.Sleep(10000);
            
            // Passes true as the last argument, as the other variants that call mod_open do.
            Common.ShutdownDevice(ref chantx, ref handle, true, true);
            
            return 0;
        }
    }
}
