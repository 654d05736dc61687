/*
 * Describes one available update as read from JSON: version, download location, checksum, install
 * time window, target VAT numbers and notes. AppliesTo and IsInsideInstallWindow decide from these
 * properties alone whether a terminal and a given time qualify.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxviRo.Updates
{
    /// <summary>Description of an available update.</summary>
    public class UpdateManifest
    {
        [JsonProperty("version")] public string Version { get; set; }
        [JsonProperty("url")] public string Url { get; set; }
        [JsonProperty("sha256")] public string Sha256 { get; set; }

        /// <summary>Time of day within which the update may be installed.</summary>
        [JsonProperty("installWindowStart")] public string InstallWindowStart { get; set; } = "03:00";
        [JsonProperty("installWindowEnd")] public string InstallWindowEnd { get; set; } = "06:00";

        [JsonProperty("installImmediately")] public bool InstallImmediately { get; set; }

        [JsonProperty("vatNumbers")] public List<string> VatNumbers { get; set; } = new List<string>();

        [JsonProperty("notes")] public string Notes { get; set; }

        /// <summary>
        /// Null when the text is missing or not a valid System.Version: "1.2" parses, but
        /// "1.2-beta" does not.
        /// </summary>
        public Version ParsedVersion => System.Version.TryParse(Version, out var v) ? v : null;

        public bool AppliesTo(string vatNumber)
        {
            // Empty list = everyone
            if (VatNumbers == null || VatNumbers.Count == 0) return true;
            // A blank VAT number matches no list. Both sides are trimmed and case is ignored, and
            // null entries count as empty.
            return !string.IsNullOrWhiteSpace(vatNumber)
                && VatNumbers.Exists(v => string.Equals((v ?? string.Empty).Trim(), vatNumber.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public bool IsInsideInstallWindow(DateTime now)
        {
            // An unparsable start or end closes the window entirely.
            if (!TimeSpan.TryParse(InstallWindowStart, CultureInfo.InvariantCulture, out var start)
                || !TimeSpan.TryParse(InstallWindowEnd, CultureInfo.InvariantCulture, out var end)) return false;

            var t = now.TimeOfDay;
            // The end is exclusive. With 22:00–02:00, both 23:30 and 01:00 fall inside but 02:00
            // does not. Equal start and end make the window empty.
            return start <= end ? t >= start && t < end
                                : t >= start || t < end;          // a window that crosses midnight
        }
    }
}
