// Stands in for the Unity engine's player loop: Time, the per-frame script calls and the main-thread context.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double last;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }

        // Real time since the previous frame, capped at 0.1 s.
        internal static void Advance()
        {
            double now = clock.Elapsed.TotalSeconds;
            deltaTime = (float)Math.Min(0.1, now - last);
            last = now;
            time += deltaTime;
            frameCount++;
        }
    }

    /// <summary>Drives frames by hand: tests and the console player call Install once, then Step/RunFor/RunUntil.</summary>
    public static class FrameLoop
    {
        const int FrameMs = 33;
        static readonly ConcurrentQueue<Action> posted = new();
        static int mainThread;

        sealed class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => FrameLoop.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Environment.CurrentManagedThreadId == mainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                FrameLoop.Post(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>Makes the calling thread the main thread: awaits resume there, inside Step.</summary>
        public static void Install()
        {
            mainThread = Environment.CurrentManagedThreadId;
            if (SynchronizationContext.Current is not LoopContext) SynchronizationContext.SetSynchronizationContext(new LoopContext());
        }

        /// <summary>Thread-safe: runs the action on the main thread in the next Step.</summary>
        public static void Post(Action a) => posted.Enqueue(a);

        public static void Step()
        {
            if (mainThread == 0) Install();
            Time.Advance();
            InputSystem.InputFrame.Begin();
            var scripts = GameObject.All.ToList().SelectMany(g => g.GetComponents<MonoBehaviour>()).OrderBy(b => b.Order).ToList();
            foreach (var b in scripts)
                if (b.live && !b.started) { b.started = true; b.Send("Start"); }
            foreach (var b in scripts) if (b.live && b.started) b.Send("Update");
            foreach (var b in scripts) if (b.live && b.started) b.Send("LateUpdate");
            UIElements.UiScheduler.Tick();
            for (int n = posted.Count; n > 0 && posted.TryDequeue(out var a); n--)
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            Object.FlushDestroy();
            InputSystem.InputFrame.End();
        }

        /// <summary>Runs frames at about 30 fps for ms of real time.</summary>
        public static void RunFor(int ms) => RunUntil(() => false, ms);

        /// <summary>Runs frames at about 30 fps until done() or the timeout; returns done().</summary>
        public static bool RunUntil(Func<bool> done, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeoutMs)
            {
                long start = sw.ElapsedMilliseconds;
                Step();
                int rest = FrameMs - (int)(sw.ElapsedMilliseconds - start);
                if (rest > 0) Thread.Sleep((int)Math.Min(rest, Math.Max(1, timeoutMs - sw.ElapsedMilliseconds)));
            }
            return done();
        }

        /// <summary>Sends OnApplicationPause(paused) to every active, enabled script.</summary>
        public static void SendPause(bool paused) => Broadcast("OnApplicationPause", paused);

        /// <summary>Sends OnApplicationFocus(focused) to every active, enabled script.</summary>
        public static void SendFocus(bool focused) => Broadcast("OnApplicationFocus", focused);

        static void Broadcast(string method, bool arg)
        {
            foreach (var b in GameObject.All.ToList().SelectMany(g => g.GetComponents<MonoBehaviour>()).Where(b => b.live).ToList())
                b.Send(method, arg);
        }
    }
}
