using System;
using System.Collections.Generic;
using System.Linq;
using RackLinkControlPanel.Services;

namespace RackLinkControlPanel.Models
{
    // Entry i of a hardware array is routed to entry i of the matching rack array.
    public sealed class PortMap
    {
        public int[] InputRack { get; set; } = Array.Empty<int>();
        public int[] InputHardware { get; set; } = Array.Empty<int>();
        public int[] OutputRack { get; set; } = Array.Empty<int>();
        public int[] OutputHardware { get; set; } = Array.Empty<int>();

        /// <summary>
        /// A pair's route count is the shorter of its two arrays, so extra entries on either side
        /// count for nothing.
        /// </summary>
        public bool HasAnyRoute
        {
            get { return RouteCount(InputHardware, InputRack) > 0 || RouteCount(OutputHardware, OutputRack) > 0; }
        }

        public string Summary
        {
            get
            {
                LocalizationService localization = LocalizationService.Current;
                return localization.Text("main.input_short") + " " + FormatRoutes(InputHardware, InputRack) + "  " +
                       localization.Text("main.output_short") + " " + FormatRoutes(OutputHardware, OutputRack);
            }
        }

        /// <summary>
        /// True only if the meters list exactly these channels in this order; negative entries in
        /// driverChannels are skipped first.
        /// </summary>
        public static bool HasSameChannels(IEnumerable<ChannelMeter> meters, int[] driverChannels)
        {
            return meters
                .Select(meter => meter.DriverChannel)
                .SequenceEqual(driverChannels.Where(channel => channel >= 0).Select(channel => (uint)channel));
        }

        private static int RouteCount(int[] hardware, int[] rack)
        {
            return Math.Min(hardware.Length, rack.Length);
        }

        private static string FormatRoutes(int[] hardware, int[] rack)
        {
            int count = RouteCount(hardware, rack);
            if (count == 0)
            {
                return "-";
            }

            // Shown one-based, e.g. hardware 0 routed to rack 2 reads as 1→3.
            return string.Join(", ", Enumerable.Range(0, count).Select(i => (hardware[i] + 1) + "\u2192" + (rack[i] + 1)));
        }
    }
}
