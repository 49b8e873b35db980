/*
 * Holds live wallpaper options as plain properties with defaults, while the JsonIgnore properties
 * at the end are aliases over stored ones, so only the stored names are serialized.
 */
namespace VelteRix.Prototype.Services
{
    public sealed class LiveWallpaperSettings
    {
        public bool Enabled { get; set; }

        public string Id { get; set; } = "stingray";

        public double Speed { get; set; } = 1.0;

        public double Intensity { get; set; } = 1.0;

        public int Fps { get; set; } = 30;

        public double RenderScale { get; set; } = 1.0;

        public bool PauseWhenCovered { get; set; } = true;

        public bool PauseOnBattery { get; set; } = true;

        public string MultiMonitor { get; set; } = "all";

        public string? PrevWallpaper { get; set; }

        public string? PrevStyle { get; set; }

        public string? PrevTile { get; set; }

        // 设置页的另一套叫法：画质 = 渲染比例，仅主屏动 = 多屏 "primary"，全屏时暂停 = 被挡住时暂停
        [System.Text.Json.Serialization.JsonIgnore]
        public double Quality { get => RenderScale; set => RenderScale = value; }

        /// <summary>
        /// Reads true only for exactly "primary". Writing false stores "all", which replaces any
        /// other MultiMonitor value.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool MirrorStatic { get => MultiMonitor == "primary"; set => MultiMonitor = value ? "primary" : "all"; }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool PauseWhenFullscreen { get => PauseWhenCovered; set => PauseWhenCovered = value; }
    }
}
