/*
 * A viewport engine that queues document changes and applies them by flushing changeQueue with the
 * render thread stopped and then restarting it. While Locked and rendering, changes stay queued
 * until Lock(false). After each pass fills the window it notifies the display mode, and it reads
 * sharpness and responsiveness from plug-in settings.
 */
using System.Drawing;
using System.Collections.Concurrent;
using System.Threading;
using RadeonProRender;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.PlugIns;
using Rhino.UI;


namespace ProRender
{
    class RprRealtimeEngine : RprEngine
    {
        RprRealtimeDisplayMode displayMode;
        public bool Locked { get; private set; }
        /// <summary>
        /// Set by every document change and cleared once the queue has been flushed.
        /// </summary>
        bool HasChangesQueued;

        public RprRealtimeEngine(RprRealtimeDisplayMode Displaymode, RhinoDoc doc, ViewInfo info, RenderWindow renderWindow) : base(doc, info, renderWindow, true)
        {
            this.displayMode = Displaymode;

        }
        public override void SignalRhinoDocChanged()
        {
            HasChangesQueued = true;
            // Changes are applied at once when rendering unlocked or when finished. When locked
            // mid-render they wait. When idle and not finished, the queue is flushed directly
            // without any thread restart.
            if ((IsRendering && !Locked) || Done)
            {
                PushChanges();
            }
            else
            {
                if ((changeQueue != null) && !IsRendering)
                {
                    changeQueue.Flush();
                    HasChangesQueued = false;
                }
            }
        }

        internal void ResizeViewport(Size size)
        {
            // The thread is stopped first, so the frame buffer and camera sensor are rebuilt
            // before rendering resumes.
            StopRenderThread();
            CreateFrameBuffer(size);
            UpdateCameraSensor();
            StartRenderThread();
        }

        protected override void PostRenderWindowFill()
        {
            displayMode.PassCompleted();
        }

        public void Lock(bool Lock)
        {
            if (Locked == Lock)
                return;
            // Unlocking applies any changes that were held while locked.
            if (!Lock && HasChangesQueued)
                PushChanges();
            Locked = Lock;
        }

        private void PushChanges()
        {
            // The flush happens between stopping and restarting the thread, and the HUD clock
            // restarts with the new scene.
            StopRenderThread();
            changeQueue.Flush();
            StartRenderThread();
            displayMode.ResetRenderTime();
            HasChangesQueued = false;
        }

        protected override int GetQuickFeedbackThreshold()
        {
            return 2;
        }

        protected override bool UseQuickFeedback()
        {
            return true;
        }

        public override uint ViewSharpness()
        {
            // The stored integer is cast to uint, as the base class expects.
            return (uint)ProRenderPlugIn.Instance.Settings.GetInteger(RprDataConstants.ViewportSharpness, RprDataConstants.ViewportSharpnessDefault);
        }

        public override uint ViewResponsiveness()
        {
            return (uint)ProRenderPlugIn.Instance.Settings.GetInteger(RprDataConstants.ViewportResponsiveness, RprDataConstants.ViewportResponsivenessDefault);
        }
    }
}
