/*
 * Measures frame times over a fixed number of frames and keeps the last result, and also provides
 * a plain record of which evidence was captured for a map. Begin resets the accumulators and turns
 * sampling on; it is called directly, or from Start when AutoStart is set. Update then adds each
 * frame's unscaled delta until SampleFrames frames have been counted. At that point it stores a
 * Result in Last, stops, and logs the figures. Calling Begin again starts a fresh run, and Last is
 * overwritten only when that run completes.
 */
using System;
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeRuntimeFrameProbeV10 : MonoBehaviour
    {
        /// <summary>
        /// Serializable so that the last measurement shows in the Inspector and is saved with the
        /// component until the next run finishes.
        /// </summary>
        [Serializable] public struct Result
        {
            public int Frames;
            public float AvgMs;
            public float MaxMs;
            public float ApproxFps;
        }

        public bool AutoStart;
        [Min(30)] public int SampleFrames = 240;
        public Result Last;

        /// <summary>
        /// Private running totals for the current run. Begin clears them; they are not reset when a
        /// run ends, only at the next Begin.
        /// </summary>
        int count;
        float sumMs;
        float maxMs;
        bool sampling;

        public void Begin()
        {
            count = 0;
            sumMs = 0f;
            maxMs = 0f;
            sampling = true;
        }

        void Start() { if (AutoStart) Begin(); }

        void Update()
        {
            if (!sampling) return;
            // Uses unscaled time, so a changed Time.timeScale, such as a pause, does not distort
            // the figures. A 0.016 s frame adds 16 ms.
            float ms = Time.unscaledDeltaTime * 1000f;
            sumMs += ms;
            if (ms > maxMs) maxMs = ms;
            count++;

            // Finishes on the frame where the count reaches SampleFrames. With the default of 240,
            // the 240th sampled frame ends the run.
            if (count >= SampleFrames)
            {
                // Guards the division against a zero count. For example, 240 frames totalling 4000
                // ms give an average of 16.67 ms.
                float avg = sumMs / Mathf.Max(1, count);
                // ApproxFps comes from the mean frame time, not from counting frames per second:
                // 16.67 ms gives about 60.0. An average of 0.001 ms or less gives 0 instead of a
                // huge value.
                Last = new Result
                {
                    Frames = count,
                    AvgMs = avg,
                    MaxMs = maxMs,
                    ApproxFps = avg > 0.001f ? 1000f / avg : 0f
                };
                // Turning sampling off stops further accumulation. Update returns early from then
                // on until Begin is called again.
                sampling = false;
                Debug.Log($"Landscape V10 frame probe: frames={Last.Frames}, avgMs={Last.AvgMs:F2}, maxMs={Last.MaxMs:F2}, approxFPS={Last.ApproxFps:F1}", this);
            }
        }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeTestEvidenceV10 : MonoBehaviour
    {
        /// <summary>
        /// A manually filled record of capture and pass flags for one map. Nothing here sets it,
        /// and TimestampUtc is free text.
        /// </summary>
        [Serializable] public struct Record
        {
            public string MapId;
            public string TimestampUtc;
            public bool NearCaptured;
            public bool MidCaptured;
            public bool FarCaptured;
            public bool RuntimeBudgetPass;
            public bool ReadabilityPass;
            public bool SafetyPass;
            public string Notes;
        }

        public Record LastRecord;
    }
}
