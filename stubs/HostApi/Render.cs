// Stand-in for the CAD host program's rendering API: render settings, linear workflow, texture
// mapping, the render window with its channels, and the realtime display mode base class with the
// registry of display modes. Plain holders of what they are given; the Call... methods are the
// host's part.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render
{
    public enum BackgroundStyle { SolidColor, Gradient, Environment, WallpaperImage }
    public enum AntialiasLevel { None, Draft, Good, High }

    public class LinearWorkflow
    {
        public bool PreProcessColors { get; set; } = true;
        public bool PreProcessTextures { get; set; } = true;
        public float PreProcessGamma { get; set; } = 2.2f;
        public uint Hash => RhinoMath.CRC32(RhinoMath.CRC32(RhinoMath.CRC32(0, PreProcessColors ? 1 : 0), PreProcessTextures ? 1 : 0), (double)PreProcessGamma);

        public void CopyFrom(LinearWorkflow src)
        {
            PreProcessColors = src.PreProcessColors;
            PreProcessTextures = src.PreProcessTextures;
            PreProcessGamma = src.PreProcessGamma;
        }
    }

    public class GroundPlane
    {
        public bool Enabled { get; set; }
        public double Altitude { get; set; }
        public bool ShadowOnly { get; set; }
        public RenderMaterial Material { get; set; }
        public Vector2d TextureOffset { get; set; }
        public double TextureRotation { get; set; }
        public Vector2d TextureSize { get; set; } = new Vector2d(1, 1);
        internal GroundPlane Copy() => (GroundPlane)MemberwiseClone();
    }

    public class Skylight
    {
        public bool Enabled { get; set; }
    }

    public class Sun
    {
        public bool Enabled { get; set; }
        /// <summary>The direction the sunlight travels.</summary>
        public Vector3d Vector { get; set; } = new Vector3d(-1, 1, -1);
        public double Intensity { get; set; } = 1;
        internal Guid LightId { get; } = Guid.NewGuid();
        internal Sun Copy() => (Sun)MemberwiseClone();

        public Rhino.Geometry.Light Light => new Rhino.Geometry.Light
        {
            Id = LightId, IsEnabled = Enabled, LightStyle = LightStyle.WorldDirectional, Direction = Vector, Intensity = Intensity,
        };
    }

    /// <summary>The document's render settings; the document hands out copies and takes them back whole.</summary>
    public class RenderSettings
    {
        public BackgroundStyle BackgroundStyle { get; set; } = BackgroundStyle.SolidColor;
        public Color BackgroundColorTop { get; set; } = Color.White;
        public Color BackgroundColorBottom { get; set; } = Color.Gray;
        public AntialiasLevel AntialiasLevel { get; set; } = AntialiasLevel.Draft;
        public ArchivableDictionary UserDictionary { get; private set; } = new ArchivableDictionary();
        public LinearWorkflow LinearWorkflow { get; private set; } = new LinearWorkflow();
        public GroundPlane GroundPlane { get; private set; } = new GroundPlane();
        public Skylight Skylight { get; private set; } = new Skylight();
        public Sun Sun { get; private set; } = new Sun();

        internal RenderSettings Copy()
        {
            var copy = (RenderSettings)MemberwiseClone();
            copy.UserDictionary = UserDictionary.Clone();
            copy.LinearWorkflow = new LinearWorkflow();
            copy.LinearWorkflow.CopyFrom(LinearWorkflow);
            copy.GroundPlane = GroundPlane.Copy();
            copy.Skylight = new Skylight { Enabled = Skylight.Enabled };
            copy.Sun = Sun.Copy();
            return copy;
        }

        internal string BackgroundText => $"{BackgroundStyle}|{BackgroundColorTop}|{BackgroundColorBottom}|{AntialiasLevel}|{UserDictionary.Text}";
    }

    /// <summary>Maps points to uvw through a plane: x and y along its axes, normalized by the intervals.</summary>
    public class TextureMapping
    {
        Plane plane;
        Interval dx, dy, dz;

        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz)
        {
            return new TextureMapping { plane = plane, dx = dx, dy = dy, dz = dz };
        }

        public Point3d Evaluate(Point3d point)
        {
            var v = point - plane.Origin;
            return new Point3d(dx.NormalizedParameterAt(v * plane.XAxis), dy.NormalizedParameterAt(v * plane.YAxis), dz.NormalizedParameterAt(v * plane.ZAxis));
        }
    }

    public class PixelBuffer
    {
        public PixelBuffer(IntPtr buffer) { Buffer = buffer; }
        public IntPtr Buffer { get; }
    }

    public class CreatePreviewEventArgs : EventArgs { }

    /// <summary>Keeps the pixels of each channel that the renderer fills, and the progress it reports.</summary>
    public class RenderWindow
    {
        public enum StandardChannels { RGBA, DistanceFromCamera, AlbedoRGB, NormalXYZ, Wireframe }
        public enum RenderSuccessCode { Completed, Failed }

        readonly Dictionary<StandardChannels, float[]> channels = new Dictionary<StandardChannels, float[]>();
        Size size;

        /// <summary>A new window holds the RGBA channel; other channels are added.</summary>
        public static RenderWindow Create(Size size)
        {
            var window = new RenderWindow();
            window.channels[StandardChannels.RGBA] = new float[0];
            window.SetSize(size);
            return window;
        }

        public string ProgressText { get; private set; }
        public float Progress { get; private set; }

        public Size Size() => size;

        public void SetSize(Size newSize)
        {
            lock (channels)
            {
                size = newSize;
                foreach (var key in channels.Keys.ToList())
                    channels[key] = new float[size.Width * size.Height * Components(key)];
            }
        }

        static int Components(StandardChannels channel) => channel == StandardChannels.DistanceFromCamera ? 1 : channel == StandardChannels.AlbedoRGB || channel == StandardChannels.NormalXYZ ? 3 : 4;

        public bool AddChannel(StandardChannels channel)
        {
            lock (channels)
                if (!channels.ContainsKey(channel))
                    channels[channel] = new float[size.Width * size.Height * Components(channel)];
            return true;
        }

        /// <summary>
        /// The document, viewport, size and region are ignored here. This stub only adds an empty
        /// wireframe channel at the window's size, whereas the host draws the document's wireframe
        /// for the viewport into that channel.
        /// </summary>
        public bool AddWireframeChannel(RhinoDoc doc, ViewportInfo viewport, Size size, Rectangle region) => AddChannel(StandardChannels.Wireframe);

        public Channel OpenChannel(StandardChannels channel)
        {
            lock (channels)
                return channels.ContainsKey(channel) ? new Channel(this, channel) : null;
        }

        /// <summary>A copy of the channel's pixels, row by row.</summary>
        public float[] ChannelValues(StandardChannels channel)
        {
            lock (channels)
                return channels.TryGetValue(channel, out var values) ? (float[])values.Clone() : null;
        }

        public void SetProgress(string text, float progress)
        {
            ProgressText = text;
            Progress = progress;
        }

        /// <summary>The host closes its render session here; the window keeps its pixels and progress.</summary>
        public void EndAsyncRender(RenderSuccessCode successCode) { }

        /// <summary>
        /// This does nothing in this stub, whereas the host's render window redraws its display
        /// when invalidated.
        /// </summary>
        public void Invalidate() { }

        public class Channel : IDisposable
        {
            readonly RenderWindow window;
            readonly StandardChannels id;
            internal Channel(RenderWindow window, StandardChannels id) { this.window = window; this.id = id; }

            /// <summary>Copies a region of the source, which holds the channel's components for each pixel of its size.</summary>
            public void SetValues(Rectangle region, Size size, PixelBuffer buffer)
            {
                int n = Components(id);
                lock (window.channels)
                {
                    var values = window.channels[id];
                    var row = new float[region.Width * n];
                    for (int y = region.Top; y < region.Bottom && y < window.size.Height; y++)
                    {
                        Marshal.Copy(buffer.Buffer + ((y * size.Width + region.Left) * n * 4), row, 0, row.Length);
                        Array.Copy(row, 0, values, (y * window.size.Width + region.Left) * n, Math.Min(row.Length, (window.size.Width - region.Left) * n));
                    }
                }
            }

            /// <summary>
            /// This releases nothing, because SetValues has already written into the window's
            /// arrays, whereas the host's channel is closed when it is disposed.
            /// </summary>
            public void Dispose() { }
        }
    }

    public abstract class RealtimeDisplayModeClassInfo
    {
        public abstract string Name { get; }
        public abstract Guid GUID { get; }
        public abstract bool DrawOpenGl { get; }
        public abstract Type RealtimeDisplayModeType { get; }
    }

    public abstract class RealtimeDisplayMode
    {
        public enum HudButton { Lock, Unlock, Pause, Play }

        static readonly List<RealtimeDisplayModeClassInfo> registered = new List<RealtimeDisplayModeClassInfo>();

        /// <summary>Registers the display mode class infos found in the plug-in's assembly.</summary>
        public static bool RegisterDisplayModes(Rhino.PlugIns.PlugIn plugin)
        {
            var found = plugin.Assembly.GetTypes().Where(t => typeof(RealtimeDisplayModeClassInfo).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            registered.AddRange(found.Select(t => (RealtimeDisplayModeClassInfo)Activator.CreateInstance(t)));
            return found.Count > 0;
        }

        public static RealtimeDisplayModeClassInfo[] RegisteredDisplayModes => registered.ToArray();

        public event EventHandler HudLockButtonLeftClicked;
        public event EventHandler HudUnlockButtonLeftClicked;
        public event EventHandler HudPauseButtonLeftClicked;
        public event EventHandler HudPlayButtonLeftClicked;

        /// <summary>Number of redraws the mode asked the view for.</summary>
        public int RedrawRequests { get; private set; }

        /// <summary>
        /// This only counts the request here, whereas in the host it makes the view redraw.
        /// </summary>
        public void SignalRedraw() => RedrawRequests++;

        /// <summary>What the host does when the user clicks a button of the HUD.</summary>
        public void CallHudButton(HudButton button)
        {
            var handler = button == HudButton.Lock ? HudLockButtonLeftClicked : button == HudButton.Unlock ? HudUnlockButtonLeftClicked
                : button == HudButton.Pause ? HudPauseButtonLeftClicked : HudPlayButtonLeftClicked;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public abstract void GetRenderSize(out int width, out int height);
        public abstract bool IsCompleted();
        public abstract bool IsFrameBufferAvailable(ViewInfo view);
        public abstract bool IsRendererStarted();
        public abstract void ShutdownRenderer();
        public abstract bool StartRenderer(int w, int h, RhinoDoc doc, ViewInfo view, ViewportInfo viewportInfo, bool forCapture, RenderWindow renderWindow);
        public abstract void CreateWorld(RhinoDoc doc, ViewInfo viewInfo, DisplayPipelineAttributes displayPipelineAttributes);
        public abstract double CaptureProgress();
        public abstract bool ShowCaptureProgress();
        public abstract int LastRenderedPass();
        public abstract bool OnRenderSizeChanged(int width, int height);
        public abstract bool UseFastDraw();
        public abstract string HudProductName();
        public abstract int HudLastRenderedPass();
        public abstract bool HudShowPasses();
        public abstract DateTime HudStartTime();
        public abstract bool HudShowCustomStatusText();
        public abstract string HudCustomStatusText();
        public abstract bool HudRendererLocked();
        public abstract bool HudRendererPaused();
    }
}
