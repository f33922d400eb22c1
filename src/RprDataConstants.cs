/*
 * Setting keys for the renderer, each paired with its default value where one exists. Callers read
 * a setting by passing both to the plug-in's settings store; RprRealtimeEngine does this for the
 * two viewport settings. RenderDevice and MaxThreads have no default here. The two address helpers
 * expose entries of the LowMemoryConstants table by position.
 */
namespace ProRender
{
    public class RprDataConstants
    {
        public static long LowMemoryVertexMemorySizeAddress ()
        {
            // Returns the memory address of entry 0 of LowMemoryConstants, converted to a 64-bit
            // integer.
            return System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(RprDataConstants.LowMemoryConstants, 0).ToInt64();
        }

        public static long LowMemoryAccMemorySizeAddress()
        {
            // Same as the vertex helper, but for entry 1 of the table.
            return System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(RprDataConstants.LowMemoryConstants, 1).ToInt64();
        }

        public const string MaxDepth = "MaxDepth";
        public const int MaxDepthDefault = 8;

        public const string MaxDepthDiffuse = "MaxDepthDiffuse";
        public const int MaxDepthDiffuseDefault = 2;

        public const string MaxDepthGlossy = "MaxDepthGlossy";
        public const int MaxDepthGlossyDefault = 4;

        public const string MaxDepthRefraction = "MaxDepthRefraction";
        public const int MaxDepthRefractionDefault = 4;

        public const string MaxDepthShadow = "MaxDepthShadow";
        public const int MaxDepthShadowDefault = 2;

        public const string RenderDevice = "RenderDevice";

        public const string RayTolerance = "RayTolerance";
        public const double RayToleranceDefault = 0.01;

        public const string RenderQuality = "RenderQuality";
        public const int RenderQualityDefault = 3;

        public const string PreviewSamples = "PreviewSamples";
        public const int PreviewSamplesDefault = 150;

        public const string TextureCompression = "TextureCompression";
        public const bool TextureCompressionDefault = false;

        public const string HybridLowMemory = "HybridLowMemory";
        public const bool HybridLowMemoryDefault = false;

        /// <summary>
        /// Read only through the two address helpers, so index 0 belongs to the vertex helper and
        /// index 1 to the acc helper.
        /// </summary>
        public static readonly int[] LowMemoryConstants = { 0x30000000, 0x40000000 };

        /// <summary>
        /// The stored key is "Threads", not the field name.
        /// </summary>
        public const string MaxThreads = "Threads";

        public const string ContextIterations = "ContextIterations";
        public const int ContextIterationsDefault = 32;

        public const string TextureBakingQuality = "TextureBakingQuality";
        /// <summary>
        /// The default is an enum value, so callers need a setting reader for that type rather than
        /// GetInteger.
        /// </summary>
        public const TextureBakingQuality TextureBakingQualityDefault = ProRender.TextureBakingQuality.Low;

        public const string ViewportSharpness = "ViewportSharpness";
        public const int ViewportSharpnessDefault = 0;

        public const string ViewportResponsiveness = "ViewportResponsiveness";
        public const int ViewportResponsivenessDefault = 3;
        
    }
}
