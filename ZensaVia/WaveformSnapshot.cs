/*
 * Defines the data shape of a saved waveform view. It holds a schema version and application tag,
 * the creation time as text, sampling and trigger settings for each device, display settings and
 * sampled points for each channel, and the checked tree paths. Lists start empty rather than null,
 * so a new snapshot has no null collections.
 */
using System.Collections.Generic;

namespace ZensaVia
{
    public class WaveformSnapshot
    {
        /// <summary>
        /// New snapshots get version 1 and the application name. Values assigned later may differ.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string Application { get; set; } = "ZensaVia";
        public string CreatedAt { get; set; }
        public List<WaveformTrackingConfigSnapshot> TrackingConfigs { get; set; }
            = new List<WaveformTrackingConfigSnapshot>();
        public List<WaveformChannelSnapshot> Channels { get; set; }
            = new List<WaveformChannelSnapshot>();
        public List<string> CheckedTreePaths { get; set; } = new List<string>();
    }

    /// <summary>
    /// Holds one device's sampling and trigger settings. Triggers A and B each store a channel, a
    /// condition and a value as plain integers.
    /// </summary>
    public class WaveformTrackingConfigSnapshot
    {
        public string DeviceName { get; set; }
        public int SampleMode { get; set; }
        public int ContinuousMode { get; set; }
        public int SampleIntervalMs { get; set; }
        public int Samplingfrequency { get; set; }
        public int Continuousfrequency { get; set; }
        public int MultiTrigger { get; set; }
        public int TriggerChannelA { get; set; }
        public int TriggerConditionA { get; set; }
        public int TriggerValueA { get; set; }
        public int TriggerChannelB { get; set; }
        public int TriggerConditionB { get; set; }
        public int TriggerValueB { get; set; }
        public int TriggerPosition { get; set; }
    }

    public class WaveformChannelSnapshot
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public string GroupTitle { get; set; }
        public string ChannelNumber { get; set; }
        public int SelectionOrder { get; set; }
        public int AxisNumber { get; set; }
        public string Unit { get; set; }
        public string ColorName { get; set; }
        public string ColorArgb { get; set; }
        public bool Visible { get; set; }
        public double XOffset { get; set; }
        public double YOffset { get; set; }
        public double Scale { get; set; }
        public double ScaleFactor { get; set; }
        public string ParentName { get; set; }
        public int ObjectIndex { get; set; }
        public int BitIndex { get; set; }
        public string DeviceName { get; set; }
        public int SampleStartIndex { get; set; }
        public bool Expanded { get; set; }
        /// <summary>
        /// Xs and Ys hold the channel's sampled points. They start null, and nothing here checks
        /// that their lengths match.
        /// </summary>
        public double[] Xs { get; set; }
        public double[] Ys { get; set; }
    }
}
