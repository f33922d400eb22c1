/*
 * A fixed table of the uber material parameters the library xml may carry, arranged in eight
 * groups. RprLibraryMaterialHolder.BuildRenderMaterial looks up each xml parameter with Find and
 * skips the ones that are not listed. The entry's Type decides whether a float4 is stored as a
 * colour or as its first component. The slot name is both the xml parameter name and the material
 * field name, so one string must match on both sides.
 */
using System.Linq;

namespace ProRender
{
    /// <summary>
    /// The uber material parameters of the library xml, grouped by their prefix. Each becomes a
    /// field of RprLibraryMaterial named by its slot name, in the section of its group.
    /// </summary>
    public static class RprLibraryMaterialParams
    {
        /// <summary>
        /// A float4 parameter is stored as a colour only when its type is Color; any other type
        /// keeps just its red component. Uint values are read as integers, and texture parameters
        /// arrive as connections to image nodes.
        /// </summary>
        public enum ParamType
        {
            Color,
            Float,
            Texture,
            Uint,
            Bool
        }

        public class ParamInfo
        {
            /// <summary>
            /// SlotName is the exact xml parameter name, UiName is the label, and Textured is
            /// carried along unchanged.
            /// </summary>
            public ParamInfo(string slotName, string uiName, ParamType type, bool textured)
            {
                SlotName = slotName;
                UiName = uiName;
                Type = type;
                Textured = textured;
            }

            public string SlotName { get; }
            public string UiName { get; }
            public ParamType Type { get; }
            public bool Textured { get; }
        }

        public class Group
        {
            /// <summary>
            /// The parameters keep the order they are passed in.
            /// </summary>
            public Group(string name, params ParamInfo[] parameters)
            {
                Name = name;
                Parameters = parameters;
            }

            public string Name { get; }
            public ParamInfo[] Parameters { get; }
        }

        /// <summary>
        /// 24 parameters: 7 reflection, 4 coating, 3 each for refraction, subsurface and emission,
        /// 2 sheen, 1 transparency and 1 displacement. Find scans them in this order, so slot names
        /// must be unique or a later entry is never found. Mode parameters are Uint with Textured
        /// false.
        /// </summary>
        public static readonly Group[] Groups =
        {
            new Group("Reflection",
                new ParamInfo("reflection.color", "Color", ParamType.Color, true),
                new ParamInfo("reflection.weight", "Weight", ParamType.Float, true),
                new ParamInfo("reflection.roughness", "Roughness", ParamType.Float, true),
                new ParamInfo("reflection.anisotropy", "Anisotropy", ParamType.Float, true),
                new ParamInfo("reflection.anistropyRotation", "Anisotropy Rotation", ParamType.Float, true),
                new ParamInfo("reflection.mode", "Mode", ParamType.Uint, false),
                new ParamInfo("reflection.normal", "Normal Map", ParamType.Texture, true)),
            new Group("Coating",
                new ParamInfo("coating.thickness", "Thickness", ParamType.Float, true),
                new ParamInfo("coating.roughness", "Roughness", ParamType.Float, true),
                new ParamInfo("coating.metalness", "Metalness", ParamType.Float, true),
                new ParamInfo("coating.mode", "Mode", ParamType.Uint, false)),
            new Group("Refraction",
                new ParamInfo("refraction.weight", "Weight", ParamType.Float, true),
                new ParamInfo("refraction.ior", "IOR", ParamType.Float, true),
                new ParamInfo("refraction.roughness", "Roughness", ParamType.Float, true)),
            new Group("Subsurface",
                new ParamInfo("sss.weight", "Weight", ParamType.Float, true),
                new ParamInfo("sss.scatterColor", "Scatter Color", ParamType.Color, true),
                new ParamInfo("sss.scatterDistance", "Scatter Distance", ParamType.Float, true)),
            new Group("Sheen",
                new ParamInfo("sheen.weight", "Weight", ParamType.Float, true),
                new ParamInfo("sheen.tint", "Tint", ParamType.Float, true)),
            new Group("Emission",
                new ParamInfo("emission.color", "Color", ParamType.Color, true),
                new ParamInfo("emission.weight", "Weight", ParamType.Float, false),
                new ParamInfo("emission.mode", "Mode", ParamType.Uint, false)),
            new Group("Transparency",
                new ParamInfo("transparency", "Transparency", ParamType.Float, true)),
            new Group("Displacement",
                new ParamInfo("displacement", "Displacement Map", ParamType.Texture, true)),
        };

        /// <summary>
        /// The parameter with that slot name, or null.
        /// </summary>
        public static ParamInfo Find(string slotName)
        {
            // A linear scan over all groups. It returns null for an unknown or null name, and the
            // caller then skips that parameter.
            return Groups.SelectMany(group => group.Parameters).FirstOrDefault(info => info.SlotName == slotName);
        }
    }
}
