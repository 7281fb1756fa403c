/*
 * Opens the first USB device and prints what it reports: API version, model, UIDs, version and
 * interface strings, options, GNSS setting and data, power state, supply rails, temperature and
 * clock. The string fields inside the device_info and option structs are read by marshaling the
 * whole struct to bytes, finding each field with Marshal.OffsetOf, and cutting the text at the
 * first zero byte. Setup calls for GNSS, power, fan and clock are mixed in with the queries. The
 * device is closed in a finally block, and the returned value is device_close's status, not that
 * of any earlier call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using static h2_api;

namespace CSharp_Example
{
    class device_info_query
    {
        /// <summary>
        /// Marshals a struct into a temporary unmanaged buffer and copies it out as bytes. The
        /// buffer is freed in finally even when marshaling throws.
        /// </summary>
        private static byte[] GetBytes(object value)
        {
            int size = Marshal.SizeOf(value);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, ptr, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(ptr, bytes, 0, size);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Reads at most length bytes starting at offset, stops at the first zero byte, and never
        /// reads past the end of the array. For example, bytes 'A', 'B', 0 with a length of 16 give
        /// "AB".
        /// </summary>
        private static string ReadText(byte[] data, int offset, int length)
        {
            int end = offset;
            int limit = Math.Min(data.Length, offset + length);
            while (end < limit && data[end] != 0) end++;
            return Encoding.ASCII.GetString(data, offset, Math.Max(0, end - offset));
        }

        public int Example()
        {
            int status = 0;
            IntPtr device = IntPtr.Zero;
            channel[] enabledChannels = new channel[MAXCHANNELS];
            device_info info = new device_info();

            // The API writes the version string into this buffer, which has a capacity of 16.
            StringBuilder apiVersion = new StringBuilder(16);
            status = device_query_apiversion(apiVersion);
            Common.PrintStatus("device_query_apiversion", status);
            Console.WriteLine("API version: " + apiVersion);

            // Up to 8 entries are offered. deviceCount receives how many were found.
            device_info[] deviceInfos = new device_info[8];
            uint deviceCount = 0;
            status = device_list_usb(deviceInfos, ref deviceCount);
            Common.PrintStatus("device_list_usb", status);
            Console.WriteLine("USB device count: " + deviceCount);
            if (status != 0 || deviceCount == 0)
            {
                Console.Error.WriteLine("[ERROR] No USB device found or enumeration failed.");
                // Returns -1 when enumeration succeeded but found no device, so a zero status is
                // never returned here.
                return status == 0 ? -1 : status;
            }

            // The first device's channel mask selects which channels are opened. Index 0 in the
            // next call picks the same device.
            ushort channelMask = deviceInfos[0].chn;
            status = device_open_usb(0, channelMask, ref device, enabledChannels, ref info);
            Common.PrintStatus("device_open_usb", status);
            // Success is judged by the handle: a zero handle with a zero status still returns -1.
            if (device == IntPtr.Zero) return status == 0 ? -1 : status;
            try
            {
                byte[] raw = GetBytes(info);
                Type t = typeof(device_info);
                Console.WriteLine("Model: " + ReadText(raw, (int)Marshal.OffsetOf(t, "model_name"), 16));
                Console.WriteLine("Channels: " + info.chn);
                Console.WriteLine("UID_32: {0:x8}, UID_64: {1:x16}", info.uid_h32, info.uid_l64);
                int offset = (int)Marshal.OffsetOf(t, "version_name");
                // Version strings sit in consecutive 16-byte slots. The reported count is capped
                // at 16 before the loop reads them.
                for (int i = 0; i < Math.Min((int)info.versions, 16); i++) Console.WriteLine(ReadText(raw, offset + i * 16, 16));
                int interfaceOffset = (int)Marshal.OffsetOf(t, "interface_name");
                // Interface names also use 16-byte slots, with the count capped at 8.
                for (int i = 0; i < Math.Min((int)info.interfaces, 8); i++) Console.WriteLine("Interface {0}: {1}", i, ReadText(raw, interfaceOffset + i * 16, 16));

                option[] options = new option[32];
                ushort optionCount = 0;
                status = device_query_options(ref device, options, ref optionCount);
                Common.PrintStatus("device_query_options", status);
                if (status == 0)
                {
                    int descriptionOffset = (int)Marshal.OffsetOf(typeof(option), "description");
                    // The loop is capped at the 32-entry array, so a larger reported count cannot
                    // index past it. Each option is marshaled on its own to reach its 64-byte
                    // description.
                    for (int i = 0; i < Math.Min((int)optionCount, 32); i++)
                    {
                        byte[] raw2 = GetBytes(options[i]);
                        Console.WriteLine("Option {0}: {1}, state={2}", options[i].code, ReadText(raw2, descriptionOffset, 64), options[i].state);
                    }
                }
                gnss_setting gnssConfig = new gnss_setting();
                gnssConfig.antenna = 0; gnssConfig.constellations = 0x0f; gnssConfig.state_pps_out = 1; gnssConfig.pps_x = 1.0f; gnssConfig.pps_delay = 0.0f;
                status = device_config_gnss(ref device, ref gnssConfig);
                Common.PrintStatus("device_config_gnss", status);

                gnss_setting gnssSetting = new gnss_setting();
                status = device_query_gnss(ref device, ref gnssSetting);
                Common.PrintStatus("device_query_gnss", status);
                if (status == 0) Console.WriteLine("GNSS antenna: {0}, constellations: {1}, PPS output: {2}", gnssSetting.antenna, gnssSetting.constellations, gnssSetting.state_pps_out);
                gnss_data gnssData = new gnss_data();
                status = device_query_gnss_data(ref device, ref gnssData);
                Common.PrintStatus("device_query_gnss_data", status);
                if (status == 0) Console.WriteLine("GNSS locked: {0}, satellites: {1}, latitude: {2}, longitude: {3}, altitude: {4} m", gnssData.is_locked, gnssData.sat_nums, gnssData.latitude, gnssData.longitude, gnssData.altitude);

                status = device_config_power_state(ref device, POWER_ON);
                Common.PrintStatus("device_config_power_state", status);
                // The starting value of 1 is only a placeholder for the ref argument. It is
                // printed only after the query succeeds.
                byte powerRailState = 1;
                status = device_query_power_state(ref device, ref powerRailState);
                Common.PrintStatus("device_query_power_state", status);
                if (status == 0) Console.WriteLine("Power state: " + powerRailState);

                status = device_config_fan(ref device, 60.0f);
                Common.PrintStatus("device_config_fan", status);
                float voltage = 0.0f, current = 0.0f;
                // voltage and current are reused for both rails. Each pair is printed only after
                // its own query returns 0.
                status = device_query_power_supply(ref device, USB_RAIL, ref voltage, ref current);
                Common.PrintStatus("device_query_power_supply(USB_RAIL)", status);
                if (status == 0) Console.WriteLine("USB rail: {0} V, {1} A", voltage, current);
                status = device_query_power_supply(ref device, RF_RAIL, ref voltage, ref current);
                Common.PrintStatus("device_query_power_supply(RF_RAIL)", status);
                if (status == 0) Console.WriteLine("RF rail: {0} V, {1} A", voltage, current);

                float temperatureC = 0.0f;
                status = device_query_temperature(ref device, 0, ref temperatureC);
                Common.PrintStatus("device_query_temperature", status);
                if (status == 0) Console.WriteLine("Temperature: " + temperatureC + " C");

                byte clkIn = REF_INT, clkOut = REF_OUT_OFF;
                // With clkIn REF_INT the lock wait below is skipped and the clock is queried once.
                status = device_config_clock(ref device, clkIn, 10e6, clkOut);
                Common.PrintStatus("device_config_clock", status);
                byte extRefState = 0, refOutState = 0, exLock = 0;
                double realFreq = 0.0;

                // When external reference clock is selected, wait for lock up to 5 s.
                if (clkIn == REF_EXT)
                {
                    Console.WriteLine("Waiting for external reference clock...");
                    // Polls 10 times at 500 ms intervals, which is the 5 s limit. The loop leaves
                    // early once the status is 0 and the lock flag reads 1.
                    for (int i = 0; i < 5000; i += 500)
                    {
                        status = device_query_clock(ref device, ref extRefState, ref realFreq, ref refOutState, ref exLock);
                        Common.PrintStatus("device_query_clock", status);
                        Console.WriteLine("External reference locked: " + exLock);
                        if (status == 0 && exLock == 1)
                        {
                            Console.WriteLine("External reference clock locked.");
                            break;
                        }
                        System.Threading.Thread.Sleep(500);
                    }
                    if (exLock != 1) Console.WriteLine("External reference lock timeout, switching to internal reference.");
                }
                else
                {
                    status = device_query_clock(ref device, ref extRefState, ref realFreq, ref refOutState, ref exLock);
                    Common.PrintStatus("device_query_clock", status);
                }
            }
            finally
            {
                // Overwrites status, so the method's result reflects only the close.
                status = device_close(ref device);
                Common.PrintStatus("device_close", status);
            }
            return status;
        }
    }
}
