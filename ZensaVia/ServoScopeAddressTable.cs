/*
 * Supplies the holding-register addresses used to drive a servo's built-in oscilloscope: sampling
 * setup, triggers, start and status. ServoScopeAddressTable hands out one shared map per model
 * code, creating it on first request under a lock.
 */
using System.Collections.Generic;

namespace ZensaVia
{
    /// <summary>
    /// 伺服驱动器内置示波器在保持寄存器区的地址表。
    /// </summary>
    public sealed class ServoScopeAddressMap
    {
        /// <summary>
        /// Every address is get-only and set once in the constructor, so a cached map shared
        /// between callers cannot be altered.
        /// </summary>
        public int ReadAddress { get; }
        public int SamplingSectorNotify { get; }
        public int SamplingFrequency { get; }
        public int ContinuousFrequency { get; }
        public int SamplingMode { get; }
        public int SamplingInterval { get; }
        public int SamplingObjects1_2 { get; }
        public int SamplingObjects3_4 { get; }
        public int SamplingObjects5_6 { get; }
        public int SamplingObjects7_8 { get; }
        public int ChannelAxisSelect { get; }
        public int TriggerObject1_2 { get; }
        public int TriggerLevel1_2 { get; }
        public int TriggerObject3_4 { get; }
        public int TriggerLevel3_4 { get; }
        public int TriggerConditions { get; }
        public int TriggerPosition { get; }
        public int StartSampling { get; }
        public int ReadStatus { get; }
        public int TriggerPhysicalIndex { get; }

        /// <summary>
        /// The constructor is internal, so code outside the assembly obtains maps through
        /// ServoScopeAddressTable.For. The values are not contiguous, so each register must be used
        /// by its own property rather than as an offset from one base.
        /// </summary>
        internal ServoScopeAddressMap(int modelCode)
        {
            ReadAddress = 4207;
            SamplingSectorNotify = 4201;
            SamplingFrequency = 4209;
            ContinuousFrequency = 4155;
            SamplingMode = 4210;
            SamplingInterval = 4211;
            SamplingObjects1_2 = 4212;
            SamplingObjects3_4 = 4213;
            SamplingObjects5_6 = 4206;
            SamplingObjects7_8 = 4168;
            ChannelAxisSelect = 4169;
            TriggerObject1_2 = 4214;
            TriggerLevel1_2 = 4215;
            TriggerObject3_4 = 4216;
            TriggerLevel3_4 = 4217;
            TriggerConditions = 4218;
            TriggerPosition = 4219;
            StartSampling = 4220;
            ReadStatus = 4221;
            TriggerPhysicalIndex = 4222;
        }
    }

    public static class ServoScopeAddressTable
    {
        /// <summary>
        /// Holds one entry per distinct model code requested. Nothing removes entries.
        /// </summary>
        private static readonly Dictionary<int, ServoScopeAddressMap> _cache =
            new Dictionary<int, ServoScopeAddressMap>();

        /// <summary>
        /// Dictionary is not thread-safe. The lock covers both lookup and insertion, so concurrent
        /// first requests for the same code receive the same instance.
        /// </summary>
        private static readonly object _sync = new object();

        public static ServoScopeAddressMap For(int modelCode)
        {
            lock (_sync)
            {
                // A model code seen before returns its existing map without constructing a new
                // one.
                if (!_cache.TryGetValue(modelCode, out var map))
                {
                    map = new ServoScopeAddressMap(modelCode);
                    _cache[modelCode] = map;
                }

                return map;
            }
        }
    }
}
