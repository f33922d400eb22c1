/*
 * A Rhino realtime viewport mode that owns one RprRealtimeEngine at a time and answers Rhino's
 * viewport and HUD queries from it. StartRenderer builds and starts the engine, and
 * ShutdownRenderer stops, disposes and clears it. Most queries guard against a null engine and
 * report zero or "not started". CreateWorld records the pass limit, which StartRenderer copies
 * into each new engine. The engine calls back through PassCompleted to request a redraw and
 * through ResetRenderTime to restart the HUD clock.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace ProRender
{
    public class RprRealtimeDisplayMode : RealtimeDisplayMode
    {
        Size renderSize;
        RprRealtimeEngine engine;
        /// <summary>
        /// Stays at int.MaxValue unless CreateWorld runs before StartRenderer copies it into the
        /// engine.
        /// </summary>
        int maxPasses = int.MaxValue;
        /// <summary>
        /// UTC time shown by the HUD as the render start. It is reset on start, on resize and
        /// whenever the engine pushes scene changes.
        /// </summary>
        DateTime startTime;

        /// <summary>
        /// When true, Rhino sees a frame buffer only after the engine finishes, not after the first
        /// pass.
        /// </summary>
        bool forViewCapture;

        /// <summary>
        /// Connects the HUD buttons to the engine's lock and pause controls.
        /// </summary>
        public RprRealtimeDisplayMode()
        {
            HudLockButtonLeftClicked += RprRealtimeDisplayMode_HudLockButtonPressed;
            HudUnlockButtonLeftClicked += RprRealtimeDisplayMode_HudUnlockButtonPressed;
            HudPauseButtonLeftClicked += RprRealtimeDisplayMode_HudPauseButtonPressed;
            HudPlayButtonLeftClicked += RprRealtimeDisplayMode_HudPlayButtonPressed;
        }
        public override void GetRenderSize(out int width, out int height)
        {
            width = renderSize.Width;
            height = renderSize.Height;
        }
        public override bool IsCompleted()
        {
            // Reads the engine without a null check, so this needs a started engine.
            return engine.Done;
        }
        public override bool IsFrameBufferAvailable(ViewInfo view)
        {
            if (forViewCapture)
                return engine != null && engine.Done;
            return engine != null && engine.CurrentPass > 0;
        }
        public override bool IsRendererStarted()
        {
            // A finished engine still counts as started, so a completed render is not restarted.
            return engine != null && (engine.IsRendering || engine.Done);
        }
        public override void ShutdownRenderer()
        {
            // The render thread is stopped before Dispose, and clearing the field makes the
            // guarded queries fall back to their empty values.
            engine.StopRenderThread();
            engine.Dispose();
            engine = null;
        }
        public override bool StartRenderer(int w, int h, RhinoDoc doc, ViewInfo view, ViewportInfo viewportInfo, bool forCapture, RenderWindow renderWindow)
        {
            // A repeated start while an initialized engine exists returns true and ignores the new
            // size and capture flag. An engine that failed to initialize is replaced.
            if (engine != null && engine.Initialized)
                return true;

            // The capture flag and size only change when a new engine is built.
            forViewCapture = forCapture;

            this.renderSize = new Size(w, h);
            renderWindow.SetSize(renderSize);

            engine = new RprRealtimeEngine(this, doc, view, renderWindow);
            // A later CreateWorld does not reach this engine, because the value is copied here.
            engine.MaxPasses = maxPasses;

            bool startRenderer = engine.Initialize();
            // On failure, no thread is started and the failed engine stays assigned, so the next
            // StartRenderer call replaces it.
            if (startRenderer)
            {
                engine.StartRenderThread();
                ResetRenderTime();
            }
            return startRenderer;
        }

        public override void CreateWorld(RhinoDoc doc, ViewInfo viewInfo, Rhino.Display.DisplayPipelineAttributes displayPipelineAttributes)
        {
            var renderPasses = displayPipelineAttributes.RealtimeRenderPasses;
            // -1 is mapped to a limit of 1000 passes; any other value is used as is, for example
            // 50 stays 50.
            if (renderPasses == -1)
                maxPasses = 1000;
            else
                maxPasses = renderPasses;
        }

        public override double CaptureProgress()
        {
            if (engine != null)
                return (double)engine.CurrentPass / engine.MaxPasses;
            return 0;
        }

        public override bool ShowCaptureProgress()
        {
            return true;
        }

        public override int LastRenderedPass()
        {
            if (engine != null)
                return engine.CurrentPass;
            return 0;
        }
        public override bool OnRenderSizeChanged(int width, int height)
        {
            Size size = new Size(width, height);
            renderSize = size;
            // The engine restarts its thread at the new size, so the HUD clock restarts too. This
            // needs a started engine.
            engine.ResizeViewport(size);
            ResetRenderTime();
            return true;
        }
        public override bool UseFastDraw()
        {
            return false;
        }
        public override string HudProductName()
        {
            return "ProRender";
        }
        public override int HudLastRenderedPass()
        {
            if (engine != null)
                return engine.CurrentPass;
            return 0;
        }
        /// <summary>
        /// Called by the engine after each pass is written to the render window.
        /// </summary>
        public void PassCompleted()
        {
            SignalRedraw();
        }
        public override bool HudShowPasses()
        {
            return true;
        }
        public override DateTime HudStartTime()
        {
            return startTime;
        }

        public void ResetRenderTime()
        {
            startTime = DateTime.UtcNow;
        }
        public override bool HudShowCustomStatusText()
        {
            return true;
        }
        public override string HudCustomStatusText()
        {
            if (engine == null)
                return "";
            // Pass 0 is shown as kernel compilation, since nothing has been rendered yet.
            if (engine.CurrentPass == 0)
                return "Compiling Kernels";
            else
                return "Rendering";
        }
        public override bool HudRendererLocked()
        {
            // With no engine, the HUD shows the renderer as both locked and paused.
            return ((engine == null) || engine.Locked);
        }
        public override bool HudRendererPaused()
        {
            return ((engine == null) || engine.Paused);
        }


        private void RprRealtimeDisplayMode_HudPlayButtonPressed(object sender, EventArgs e)
        {
            // The null-conditional call makes the button do nothing when no engine exists.
            engine?.Pause(false);
        }

        private void RprRealtimeDisplayMode_HudPauseButtonPressed(object sender, EventArgs e)
        {
            engine?.Pause(true);
        }

        private void RprRealtimeDisplayMode_HudUnlockButtonPressed(object sender, EventArgs e)
        {
            engine?.Lock(false);
        }

        private void RprRealtimeDisplayMode_HudLockButtonPressed(object sender, EventArgs e)
        {
            engine?.Lock(true);
        }
    }
}
