/*
 * Steps the RF level from -30 to -10 in steps of 1 at a 1e9 carrier, using a pulse waveform. The
 * method fires 100 bus triggers about 100 ms apart. Example opens the first listed USB device and
 * builds the IQ with Common.GeneratePulse instead of a modulator. It then configures a level scan,
 * downloads the pulse as one waveform at a fixed 125e6 playback rate, and sets up a bus-triggered
 * stream. After port, output and start, a loop drives the triggers before Common.ShutdownDevice.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CSharp_Example
{
    class lscan_trigger
    {
        /// <summary>
        /// Returns 0 after the trigger loop. If no handle is obtained, it returns the open status,
        /// or -1 if that status was zero. Later results are only printed.
        /// </summary>
        public int Example()
        {
            int res = 0;
            IntPtr handle = IntPtr.Zero;
            h2_api.device_info h2Info = new h2_api.device_info();
            
            // prepare h2_api.channel array
            const int MAX_CHANNEL_COUNT = h2_api.MAXCHANNELS;
            h2_api.channel[] channels = new h2_api.channel[MAX_CHANNEL_COUNT];
            
            // list h2 device
            uint device_cnt = 0;
            h2_api.device_info[] device_infos = new h2_api.device_info[MAX_CHANNEL_COUNT];
            res = h2_api.device_list_usb(device_infos, ref device_cnt);
            Common.PrintStatus("device_list_usb", res);
            
            // open h2 device
            // device index: 0
            // channel index: device_infos[0].chn
            res = h2_api.device_open_usb(0, device_infos[0].chn, ref handle, channels, ref h2Info);
            Common.PrintStatus("device_open_usb", res);
            // The message depends only on the status, so it prints even if the handle check below
            // then fails.
            if (res == 0)
            {
                Console.WriteLine("Device opened.");
            }
            if (handle == IntPtr.Zero) return res == 0 ? -1 : res;
            
            // Built before any scan setup. Its length is halved later to give the sample count at
            // download.
            short[] iq2Pulse = Common.GeneratePulse(0.5);
            h2_api.channel chantx = channels[0];
            double fc = 1e9;
            float start_pwr = -30f;
            float stop_pwr = -10f;
            float step_pwr = 1f;
            // 10000 / 1e6 gives a dwell of 0.01 per step.
            float step_dwelltime = 10000f / 1e6f;
            // The power span of -30 to -10 with step_pwr 1 covers 20 steps of 1 unit.
            res = h2_api.tx_config_lscan(ref chantx, fc, start_pwr, stop_pwr, step_pwr, step_dwelltime);
            Common.PrintStatus("tx_config_lscan", res);
            
            ushort iqID = 0;
            
            res = h2_api.tx_clear_waveform(ref handle);
            Common.PrintStatus("tx_clear_waveform", res);

            // TX IQ variable
            res = h2_api.tx_download_waveform(ref handle, iq2Pulse, (uint)(iq2Pulse.Length / 2), ref iqID);
            Common.PrintStatus("tx_download_waveform", res);
            
            // Setup stream tracetory
            short[]  iqIDs = {(short)iqID};
            int[]    repeats = {-1};
            // A fixed rate, because no generator reports one for the pulse.
            double[] iqRates = {125.0e6};
            
            // Pinned so the addresses in txStream hold while tx_config_stream reads them.
            GCHandle handleIQIDs = GCHandle.Alloc(iqIDs, GCHandleType.Pinned);
            GCHandle handleRepeats = GCHandle.Alloc(repeats, GCHandleType.Pinned);
            GCHandle handleIQRates = GCHandle.Alloc(iqRates, GCHandleType.Pinned);
            
            try
            {
                h2_api.tx_stream txStream = new h2_api.tx_stream();
                txStream.state = h2_api.STATE_ON;
                txStream.mode = h2_api.TX_PLAYBACK;
                txStream.fc_offset = 0;     // used for AC Couple Non-Zero Fc
                txStream.phase_offset = 0;  // used for AC Couple Non-Zero Fc
                // A literal 1 that has to agree with the single-entry arrays below.
                txStream.waveforms = 1;     
                txStream.waveform = handleIQIDs.AddrOfPinnedObject();    // IQIDs
                txStream.repeat = handleRepeats.AddrOfPinnedObject();    // TX repeat count
                txStream.playback_srate = handleIQRates.AddrOfPinnedObject();
                
                h2_api.stream_trigger trigger = new h2_api.stream_trigger();
                trigger.source = h2_api.TRIGGER_SOURCE_BUS;
                trigger.response_count = -1; // The number of measured response in a bus_trigger callback
                res = h2_api.tx_config_stream(ref chantx, 0, ref txStream, ref trigger);
                Common.PrintStatus("tx_config_stream", res);
            }
            finally
            {
                // Released in finally even if configuration throws, after which the txStream
                // addresses are stale.
                if (handleIQIDs.IsAllocated) handleIQIDs.Free();
                if (handleRepeats.IsAllocated) handleRepeats.Free();
                if (handleIQRates.IsAllocated) handleIQRates.Free();
            }

            // Set after the stream and before the channel starts.
            res = h2_api.channel_config_trigger(ref chantx, 0, h2_api.TRIGGER_ACTION_HOP);
            Common.PrintStatus("channel_config_trigger", res);
            
            ushort portValue = 0x00;
            res = h2_api.channel_config_port(ref chantx, portValue);
            Common.PrintStatus("channel_config_port", res);
            
            res = h2_api.tx_config_output(ref chantx, h2_api.ON, h2_api.ON);
            Common.PrintStatus("tx_config_output", res);
            
            // 채널 시작 - 중요!
            res = h2_api.channel_start(ref chantx);
            Common.PrintStatus("channel_start", res);
            
            // 10 seconds
            for (int i = 0; i < 100; i++)
            {
                // One trigger per pass. 100 passes with a 100 ms sleep give about 10 seconds.
                res = h2_api.channel_bus_trigger(ref chantx, 1);
                // The loop prints any failing result and keeps going.
                Common.PrintStatus("channel_bus_trigger", res);
                // The 100 ms gap sets the pace between successive triggers.
                Thread.Sleep(100);
            }
            
            // Shutdown device
            Common.ShutdownDevice(ref chantx, ref handle, true, false);
            
            return 0;
        }
    }
}
