using System;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>
    /// Frame rate in the guest card. Shown on base/room/galaxy once the card is wide enough,
    /// which is the desktop case; phones keep their vertical space. On the galaxy the second
    /// number is draw calls, on the other screens it is triangles.
    /// </summary>
    public sealed class FpsMeter : IDisposable
    {
        /// <summary>
        /// Frames counted since the last readout; the text and visibility change about once a
        /// second, not every frame.
        /// </summary>
        private int frames;
        private float since;

        private ProfilerRecorder tris = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");
        private ProfilerRecorder calls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");

        public readonly Label El = new() { pickingMode = PickingMode.Ignore };

        public FpsMeter()
        {
            El.AddToClassList("kto-fps");
            El.style.display = DisplayStyle.None;
        }

        public void Tick(string screen)
        {
            frames++;
            // Unscaled time, so a paused or slowed game still reports real frame rate.
            since += Time.unscaledDeltaTime;
            if (since < 1f) return;

            string fps = Tr.Num(Mathf.RoundToInt(frames / since));
            frames = 0;
            since = 0f;
            // The card must already be laid out; before that its width is zero and the meter stays
            // hidden.
            bool on = screen is "base" or "room" or "galaxy" && El.parent is { } card && card.layout.width >= 600;
            El.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

            bool galaxy = screen == "galaxy";
            var r = galaxy ? calls : tris;
            // A recorder can be invalid where the counter is not available, in which case only the
            // frame rate is shown.
            El.text = !r.Valid ? fps + " fps"
                : galaxy ? Tr.T("common.fps.calls", ("fps", fps), ("calls", Tr.Num(r.LastValue)))
                : Tr.T("common.fps.tris", ("fps", fps), ("tris", Tr.Num(r.LastValue)));
        }

        /// <summary>
        /// Both recorders start with the object and hold native resources until disposed here.
        /// </summary>
        public void Dispose()
        {
            tris.Dispose();
            calls.Dispose();
        }
    }
}
