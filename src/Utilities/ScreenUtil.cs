/*
 * Lists the monitors attached to the desktop and the distinct width, height and refresh-rate
 * combinations each one reports, read through user32's EnumDisplayDevices and EnumDisplaySettings.
 * RefreshMonitorInfos empties the shared Monitors list and rebuilds it. It walks device indices
 * from 0 until the call fails and skips devices without the attached flag. For each remaining
 * device it enumerates modes by index in the same way. Each MonitorInfo keeps its modes in the
 * order found, so an index from GetRezIndex refers to that list.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FENVOMEX.Launcher.Wpf.Utilities;

/// <summary>
/// The displays attached to the desktop and their distinct modes, read with user32 (Windows only).
/// </summary>
public static class ScreenUtil {
    /// <summary>
    /// The attached-to-desktop bit of StateFlags; devices without it, such as inactive adapters'
    /// outputs, are not added to Monitors.
    /// </summary>
    private const int DisplayDeviceAttachedToDesktop = 0x1;

    /// <summary>Filled in place, so a binding made before the refresh sees the monitors.</summary>
    public static readonly List<MonitorInfo> Monitors = new();

    public static void RefreshMonitorInfos() {
        Monitors.Clear();
        // The API requires cb to hold the structure's size before it fills the structure in.
        var device = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() };
        for (uint i = 0; EnumDisplayDevices(null, i, ref device, 0); i++) {
            if ((device.StateFlags & DisplayDeviceAttachedToDesktop) != 0) {
                var monitor = new MonitorInfo { Name = device.DeviceName };
                var mode = new DevMode { dmSize = (short)Marshal.SizeOf<DevMode>() };
                // Mode numbers start at 0; the first number with no mode makes the call return
                // false and ends the loop.
                for (var m = 0; EnumDisplaySettings(device.DeviceName, m, ref mode); m++) {
                    var rez = new RezConfig(mode.dmPelsWidth, mode.dmPelsHeight, mode.dmDisplayFrequency);
                    // Contains finds a match because RezConfig is a record with value equality, so
                    // 1920 x 1080 @ 60 reported at both 32 and 16 bits per pixel gives one entry.
                    if (!monitor.SupportedResoloutions.Contains(rez)) {
                        monitor.SupportedResoloutions.Add(rez);
                    }
                }
                Monitors.Add(monitor);
            }
            device.cb = Marshal.SizeOf<DisplayDevice>();
        }
    }

    public class MonitorInfo {
        public string Name { get; set; }
        public List<RezConfig> SupportedResoloutions { get; } = new();

        /// <summary>The index of the mode in SupportedResoloutions, or -1 when the monitor lacks it.</summary>
        public int GetRezIndex(int x, int y, int refreshRate) => SupportedResoloutions.IndexOf(new RezConfig(x, y, refreshRate));

        public override string ToString() => Name;
    }

    public record RezConfig(int xRes, int yRez, int RefreshRate) {
        public override string ToString() => $"{xRes} x {yRez} @ {RefreshRate} Hz";
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DisplayDevice lpDisplayDevice, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice {
        public int cb;
        /// <summary>
        /// The fixed string sizes match the Unicode DISPLAY_DEVICE layout, so the marshalled size
        /// put into cb agrees with what user32 expects.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        /// <summary>
        /// Position, orientation and fixed output fill the union that DEVMODE shares with printer
        /// fields; here only their byte size matters, so later fields such as dmPelsWidth line up.
        /// </summary>
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
