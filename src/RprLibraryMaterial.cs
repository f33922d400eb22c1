/*
 * Defines a Rhino render material that points at a ProRender library material XML file and holds
 * one field for each parameter listed in RprLibraryMaterialParams.Groups. The constructor adds
 * four bookkeeping fields, then the parameter fields, tagging each with its group's index.
 * OnAddUserInterfaceSections uses that same index as the section id, so fields appear under their
 * group. SimulateMaterial builds an OpenGL physically based approximation only when the file's
 * closure node is UBER. Custom materials are read from this material's own fields, and are first
 * converted from the XML if not yet converted. Other materials are read straight from the XML
 * closure node's parameters and texture connections.
 */
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Render;
using Rhino.Render.Fields;
using Rhino.UI.Controls;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace ProRender
{
    [Guid("9F8A68DF-B66A-4F52-A0AB-A0BE125ED328")]
    public partial class RprLibraryMaterial : RenderMaterial
    {
        /// <summary>
        /// Marker field, added with the value true by the constructor.
        /// </summary>
        public const string ProRenderLibraryMaterialFieldName = "ProRenderLibraryMaterial";
        public const string FileNameParameterName = "filename";
        /// <summary>
        /// Backs IsCustom; when true, SimulateMaterial reads this material's fields instead of the
        /// XML file.
        /// </summary>
        public const string MakeCustom = "makeCustom"; // keep this name for backwards compatibility
        /// <summary>
        /// Backs Converted; while it reads false for a custom material, SimulateMaterial calls
        /// BuildRenderMaterial before reading fields.
        /// </summary>
        public const string ConvertedField = "converted";

        public override string TypeName
        {
            get { return "ProRender Library Material"; }
        }

        public override string TypeDescription
        {
            get { return "A material imported from the ProRender material library"; }
        }

        /// <summary>
        /// Adds the bookkeeping fields first, then every parameter field; the section index given
        /// to each field must match the one OnAddUserInterfaceSections uses for the same group.
        /// </summary>
        public RprLibraryMaterial()
        {
            Fields.Add(ProRenderLibraryMaterialFieldName, true);
            Fields.Add(FileNameParameterName, "");
            Fields.Add(MakeCustom, false);
            Fields.Add(ConvertedField, false);

            // The loop index doubles as the UI section id, so reordering Groups moves fields
            // between sections in both places at once.
            for (int sectionIndex = 0; sectionIndex < RprLibraryMaterialParams.Groups.Length; sectionIndex++)
            {
                var group = RprLibraryMaterialParams.Groups[sectionIndex];
                foreach (var info in group.Parameters)
                {
                    AddField(info, sectionIndex);
                }
            }
        }

        /// <summary>
        /// Dispatches on info.Textured: textured parameters get a child texture slot, untextured
        /// ones a plain field.
        /// </summary>
        private void AddField(RprLibraryMaterialParams.ParamInfo info, int section)
        {
            if (info.Textured)
                AddTextured(info, section);
            else
                AddUntextured(info, section);
        }

        /// <summary>
        /// Defaults are white opaque for Color, 1.0 for Float, a null string for Texture, 1 for
        /// Uint and false for Bool; a ParamType missing from this switch adds no field at all.
        /// </summary>
        private void AddTextured(RprLibraryMaterialParams.ParamInfo info, int section)
        {
            switch (info.Type)
            {
                case RprLibraryMaterialParams.ParamType.Color:
                    Fields.AddTextured(info.SlotName, new Color4f(1.0f, 1.0f, 1.0f, 1.0f), info.UiName, false, section);
                    break;
                case RprLibraryMaterialParams.ParamType.Float:
                    Fields.AddTextured(info.SlotName, 1.0f, info.UiName, false, section);
                    break;
                case RprLibraryMaterialParams.ParamType.Texture:
                    Fields.AddTextured(info.SlotName, (string)null, info.UiName, false, section);
                    break;
                case RprLibraryMaterialParams.ParamType.Uint:
                    Fields.AddTextured(info.SlotName, 1, info.UiName, false, section);
                    break;
                case RprLibraryMaterialParams.ParamType.Bool:
                    Fields.AddTextured(info.SlotName, false, info.UiName, false, section);
                    break;
            }
        }
        /// <summary>
        /// Same defaults as AddTextured, but as plain fields; Texture parameters still go through
        /// AddTextured, so they take the same form whatever info.Textured says.
        /// </summary>
        private void AddUntextured(RprLibraryMaterialParams.ParamInfo info, int section)
        {
            switch (info.Type)
            {
                case RprLibraryMaterialParams.ParamType.Color:
                    Fields.Add(info.SlotName, new Color4f(1.0f, 1.0f, 1.0f, 1.0f), info.UiName, section);
                    break;
                case RprLibraryMaterialParams.ParamType.Float:
                    Fields.Add(info.SlotName, 1.0f, info.UiName, section);
                    break;
                case RprLibraryMaterialParams.ParamType.Texture:
                    Fields.AddTextured(info.SlotName, (string)null, info.UiName, false, section);
                    break;
                case RprLibraryMaterialParams.ParamType.Uint:
                    Fields.Add(info.SlotName, 1, info.UiName, section);
                    break;
                case RprLibraryMaterialParams.ParamType.Bool:
                    Fields.Add(info.SlotName, false, info.UiName, section);
                    break;
            }
        }

        /// <summary>
        /// The getter ignores TryGetValue's result and returns whatever was written to the out
        /// value.
        /// </summary>
        public string FileName
        {
            get
            {
                Fields.TryGetValue(FileNameParameterName, out string value);
                return value;
            }
            set
            {
                // The Begin/End pair brackets the change as a program change; every BeginChange
                // here needs its EndChange even if Set is edited.
                BeginChange(RenderContent.ChangeContexts.Program);
                Fields.Set(FileNameParameterName, value);
                EndChange();
            }
        }

        /// <summary>
        /// Read and written like FileName, but on the makeCustom field.
        /// </summary>
        public bool IsCustom
        {
            get
            {
                Fields.TryGetValue(MakeCustom, out bool value);
                return value;
            }
            set
            {
                BeginChange(RenderContent.ChangeContexts.Program);
                Fields.Set(MakeCustom, value);
                EndChange();
            }
        }

        /// <summary>
        /// Read and written like FileName, but on the converted field.
        /// </summary>
        public bool Converted
        {
            get
            {
                Fields.TryGetValue(ConvertedField, out bool value);
                return value;
            }
            set
            {
                BeginChange(RenderContent.ChangeContexts.Program);
                Fields.Set(ConvertedField, value);
                EndChange();
            }
        }

        /// <summary>
        /// given a filename to a material .xml file, open it and parse the material type
        /// return true if it has a closure node of type uber
        /// </summary>
        public static bool IsUberClosureNode(string fileName)
        {
            // Null, empty and missing paths return false before any XML is parsed.
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            if (!File.Exists(fileName))
            {
                return false;
            }

            // The file is parsed on every call; nothing is cached.
            var holder = new RprLibraryMaterialHolder(fileName);
            return holder.IsUber;
        }

        /// <summary>
        /// Parses the stored FileName on every read, so SimulateMaterial's check costs one full
        /// parse.
        /// </summary>
        public bool IsUberMaterial
        {
            get
            {
                return IsUberClosureNode(FileName);
            }
        }

        /// <summary>
        /// Adds the custom library section first, then one automatic section per group, in Groups
        /// order, with ids matching the constructor's section indices.
        /// </summary>
        protected override void OnAddUserInterfaceSections()
        {
            AddUserInterfaceSection(new RprLibraryMaterialSection());
            for (int sectionIndex = 0; sectionIndex < RprLibraryMaterialParams.Groups.Length; sectionIndex++)
            {
                var group = RprLibraryMaterialParams.Groups[sectionIndex];
                AddAutomaticUserInterfaceSection(group.Name, sectionIndex);
            }
        }

        /// <summary>
        /// Simulates a material for display in OpenGL.
        /// </summary>
        public override void SimulateMaterial(ref Rhino.DocObjects.Material simulation, RenderTexture.TextureGeneration tg)
        {
            // This calls the base class and finds all child contents and calls
            // the NonConst version of GetGenericMaterialSimulation for them.
            base.SimulateMaterial(ref simulation, tg);

            // Non-UBER materials, or files that can't be found, keep the simulation exactly as the
            // base call left it.
            if (!IsUberMaterial)
            {
                return;
            }

            var fileName = FileName;

            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            if (!File.Exists(fileName))
            {
                return;
            }

            // The file is parsed a second time here to reach the closure node itself, not just the
            // IsUber flag.
            var holder = new RprLibraryMaterialHolder(fileName);
            var node = holder.ClosureNode;

            if (node == null)
            {
                return;
            }

            // Exact, case-sensitive match; any other closure type leaves the base simulation.
            if (node.type != "UBER")
            {
                return;
            }

            // Only the XML path uses this flag, to skip texture connections; the field path passes
            // tg on and checks it in SetFromField.
            var preview = tg != RenderTexture.TextureGeneration.Disallow;

            // Switches the simulation to physically based first; pbr is then the view through
            // which every setter below writes into simulation.
            simulation.ToPhysicallyBased();
            var pbr = simulation.PhysicallyBased;

            // Custom materials take their values from this material's fields, non-custom ones from
            // the XML file.
            if (IsCustom)
            {
                // ok this one is custom

                // if it isn't converted, convert it.
                if (!Converted)
                {
                    // Fills this material's fields from the XML, using the material's Document, so
                    // the reads below see library values rather than constructor defaults.
                    holder.BuildRenderMaterial(this, Document);
                }

                // set manually
                SetFromColorField("reflection.color", pbr, Rhino.DocObjects.TextureType.Color, tg, (color) => { pbr.BaseColor = color; });
                SetFromFloatField("reflection.weight", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedSpecular, tg, (value) => { pbr.Specular = value; });
                SetFromFloatField("reflection.roughness", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedRoughness, tg, (value) => { pbr.Roughness = value; });
                SetFromFloatField("coating.metalness", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedMetallic, tg, (value) => { pbr.Metallic = value; });
                SetFromFloatField("sss.weight", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedSubsurface, tg, (value) => { pbr.Subsurface = value; });
                SetFromColorField("sss.scatterColor", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedScattering, tg, (color) => { pbr.SubsurfaceScatteringColor = color; });
                SetFromFloatField("sss.scatterDistance", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedSSR, tg, (value) => { pbr.SubsurfaceScatteringRadius = value; });
                // Transparency is inverted into alpha: a value of 0.25 gives Alpha 0.75.
                SetFromFloatField("transparency", pbr, Rhino.DocObjects.TextureType.PBR_Alpha, tg, (value) => { pbr.Alpha = 1.0 - value; });
                SetFromFloatField("reflection.anisotropy", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedAnisotropic, tg, (value) => { pbr.Anisotropic = value; });
                SetFromFloatField("reflection.anistropyRotation", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedAnisotropicRotation, tg, (value) => { pbr.AnisotropicRotation = value; });
                SetFromFloatField("coating.thickness", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedClearcoat, tg, (value) => { pbr.Clearcoat = value; });
                SetFromFloatField("coating.roughness", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedClearcoatRoughness, tg, (value) => { pbr.ClearcoatRoughness = value; });

                // Emission is color * weight (which defaults to 1)
                float emissionWeight = 1.0f;
                Fields.TryGetValue("emission.weight", out emissionWeight);
                // The weight scales RGB but not alpha: color (0.5, 0.2, 1, 1) with weight 2
                // becomes (1, 0.4, 2, 1).
                SetFromColorField("emission.color", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedEmission, tg, (color) => { pbr.Emission = new Color4f(color.R * emissionWeight, color.G * emissionWeight, color.B * emissionWeight, color.A); });

                // Refraction weight is inverted into opacity: 0.3 gives Opacity 0.7.
                SetFromFloatField("refraction.weight", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedTransparency, tg, (value) => { pbr.Opacity = 1.0 - value; });
                SetFromFloatField("refraction.ior", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedRefractionIOR, tg, (value) => { pbr.OpacityIOR = value; });
                SetFromFloatField("refraction.roughness", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedRefractionRoughness, tg, (value) => { pbr.OpacityRoughness = value; });

                SetFromFloatField("sheen.weight", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedSheen, tg, (value) => { pbr.Sheen = value; });
                SetFromFloatField("sheen.tint", pbr, Rhino.DocObjects.TextureType.PhysicallyBasedSheenTint, tg, (value) => { pbr.SheenTint = value; });

                // Displacement has no scalar value, so only the texture is handled; it is set when
                // a RenderTexture child exists and its slot is on, with the slot amount passed to
                // FromRenderTexture.
                var displacement = FindChild("displacement") as RenderTexture;
                if (displacement != null)
                {
                    if (ChildSlotOn("displacement"))
                    {
                        var amount = ChildSlotAmount("displacement");
                        var tex = FromRenderTexture(displacement, amount, tg);
                        pbr.SetTexture(tex, Rhino.DocObjects.TextureType.PBR_Displacement);
                    }
                }

                // The normal map goes into the Bump slot, following the same rules as
                // displacement.
                var normalMap = FindChild("reflection.normal") as RenderTexture;
                if (normalMap != null)
                {
                    if (ChildSlotOn("reflection.normal"))
                    {
                        var amount = ChildSlotAmount("reflection.normal");
                        var tex = FromRenderTexture(normalMap, amount, tg);
                        pbr.SetTexture(tex, Rhino.DocObjects.TextureType.Bump);
                    }
                }
            }
            else
            {
                // ok this one isn't custom
                var closureNodeHolder = new RprLibraryMaterialNodeHolder(node);

                // load it from the xml

                ConvertParameter(closureNodeHolder, holder, "reflection.color",
                    pbr, Rhino.DocObjects.TextureType.Color, preview,
                    (color) => { pbr.BaseColor = color; });

                // XML values are parsed as float4 colors, so scalar properties take the parsed R
                // component; color (0.4, 0.4, 0.4, 1) gives Specular 0.4.
                ConvertParameter(closureNodeHolder, holder, "reflection.weight",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedSpecular, preview,
                    (color) => { pbr.Specular = color.R; });

                ConvertParameter(closureNodeHolder, holder, "reflection.roughness",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedRoughness, preview,
                    (color) => { pbr.Roughness = color.R; });

                ConvertParameter(closureNodeHolder, holder, "coating.metalness",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedMetallic, preview,
                    (color) => { pbr.Metallic = color.R; });

                ConvertParameter(closureNodeHolder, holder, "sss.weight",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedSubsurface, preview,
                    (color) => { pbr.Subsurface = color.R; });

                ConvertParameter(closureNodeHolder, holder, "sss.scatterColor",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedScattering, preview,
                    (color) => { pbr.SubsurfaceScatteringColor = color; });

                ConvertParameter(closureNodeHolder, holder, "sss.scatterDistance",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedSSR, preview,
                    (color) => { pbr.SubsurfaceScatteringRadius = color.R; });

                // As in the field path, alpha is 1 minus the parsed R component.
                ConvertParameter(closureNodeHolder, holder, "transparency",
                    pbr, Rhino.DocObjects.TextureType.PBR_Alpha, preview,
                    (color) => { pbr.Alpha = 1.0 - color.R; });

                ConvertParameter(closureNodeHolder, holder, "reflection.anisotropy",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedAnisotropic, preview,
                    (color) => { pbr.Anisotropic = color.R; });

                ConvertParameter(closureNodeHolder, holder, "reflection.anistropyRotation",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedAnisotropicRotation, preview,
                    (color) => { pbr.AnisotropicRotation = color.R; });

                ConvertParameter(closureNodeHolder, holder, "coating.thickness",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedClearcoat, preview,
                    (color) => { pbr.Clearcoat = color.R; });

                ConvertParameter(closureNodeHolder, holder, "coating.roughness",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedClearcoatRoughness, preview,
                    (color) => { pbr.ClearcoatRoughness = color.R; });

                // Emission is color * weight (which defaults to 1)
                float emissionWeight = 1.0f;
                // The weight stays 1 unless the node has a float4 emission.weight parameter, in
                // which case its R component is used.
                if (closureNodeHolder.Parameters.TryGetValue("emission.weight", out var param))
                {
                    if(param.type == "float4")
                    {
                        RprLibraryMaterialHolder.ColorFromRprValueString(param.value, out var color);
                        emissionWeight = color.R;
                    }
                }
                ConvertParameter(closureNodeHolder, holder, "emission.color",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedEmission, preview,
                    (color) => { pbr.Emission = new Color4f(color.R * emissionWeight, color.G * emissionWeight, color.B * emissionWeight, color.A); });

                ConvertParameter(closureNodeHolder, holder, "refraction.weight",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedTransparency, preview,
                    (color) => { pbr.Opacity = 1.0 - color.R; });

                ConvertParameter(closureNodeHolder, holder, "refraction.ior",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedRefractionIOR, preview,
                    (color) => { pbr.OpacityIOR = color.R; });

                ConvertParameter(closureNodeHolder, holder, "refraction.roughness",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedRefractionRoughness, preview,
                    (color) => { pbr.OpacityRoughness = color.R; });

                ConvertParameter(closureNodeHolder, holder, "sheen.weight",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedSheen, preview,
                    (color) => { pbr.Sheen = color.R; });

                ConvertParameter(closureNodeHolder, holder, "sheen.tint",
                    pbr, Rhino.DocObjects.TextureType.PhysicallyBasedSheenTint, preview,
                    (color) => { pbr.SheenTint = color.R; });

                // Only a connection parameter is used; GetTexturePath resolves its value to a file
                // path, and the texture is set only when that path is non-empty.
                if (closureNodeHolder.Parameters.TryGetValue("displacement", out param))
                {
                    if(param.type == "connection")
                    {

                        holder.GetTexturePath(param.value, out var def);
                        if(!string.IsNullOrEmpty(def))
                        {
                            var tex = new Rhino.DocObjects.Texture();
                            // The content hash is computed from the resolved file on each
                            // simulation.
                            tex.FileReference = new FileReference(def, null, ContentHash.CreateFromFile(def), FileReferenceStatus.Unset);
                            pbr.SetTexture(tex, Rhino.DocObjects.TextureType.PBR_Displacement);
                        }
                    }
                }

                // Same handling as displacement, but placed in the Bump slot.
                if (closureNodeHolder.Parameters.TryGetValue("reflection.normal", out param))
                {
                    if (param.type == "connection")
                    {

                        holder.GetTexturePath(param.value, out var def);
                        if (!string.IsNullOrEmpty(def))
                        {
                            var tex = new Rhino.DocObjects.Texture();
                            tex.FileReference = new FileReference(def, null, ContentHash.CreateFromFile(def), FileReferenceStatus.Unset);
                            pbr.SetTexture(tex, Rhino.DocObjects.TextureType.Bump);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Missing parameters and types other than float4 or connection leave pbr untouched; a
        /// float4 value is applied only if it parses, and a connection only if useTextures is set
        /// and a non-empty path resolves.
        /// </summary>
        private void ConvertParameter(RprLibraryMaterialNodeHolder closureNode, RprLibraryMaterialHolder holder, string paramName,
            Rhino.DocObjects.PhysicallyBasedMaterial pbr, Rhino.DocObjects.TextureType typeForTexture, bool useTextures,Action<Rhino.Display.Color4f> action)
        {
            if (closureNode.Parameters.TryGetValue(paramName, out var param))
            {
                if (param.type == "float4")
                {
                    // for float3 and float4 parameter
                    if (RprLibraryMaterialHolder.ColorFromRprValueString(param.value, out var color))
                    {
                        action(color);
                    }
                }
                else if (param.type == "connection" && useTextures)
                {
                    //dealing with textures, don't if we are not showing a textured preview
                    if (holder.GetTexturePath(param.value, out var def) && !string.IsNullOrEmpty(def))
                    {
                        var tex = new Rhino.DocObjects.Texture();
                        tex.FileReference = new FileReference(def, null, ContentHash.CreateFromFile(def), FileReferenceStatus.Unset);
                        pbr.SetTexture(tex, typeForTexture);
                    }
                }
            }
        }

        /// <summary>
        /// Adapts a Color4fField to the color action, so callers pass only the property assignment.
        /// </summary>
        private void SetFromColorField(string fieldName, PhysicallyBasedMaterial pbr, TextureType textureType, RenderTexture.TextureGeneration tg, Action<Color4f> action)
        {
            SetFromField<Color4fField>(fieldName, pbr, textureType, tg, (colorField) => action(colorField.Value));
        }

        /// <summary>
        /// Adapts a FloatField to the float action, just as SetFromColorField does for colors.
        /// </summary>
        private void SetFromFloatField(string fieldName, PhysicallyBasedMaterial pbr, TextureType textureType, RenderTexture.TextureGeneration tg, Action<float> action)
        {
            SetFromField<FloatField>(fieldName, pbr, textureType, tg, (floatField) => action(floatField.Value));
        }

        /// <summary>
        /// Applies the field's value through the action, then the field's texture child to pbr when
        /// its slot is on and textures are allowed.
        /// </summary>
        private void SetFromField<TField>(string fieldName, PhysicallyBasedMaterial pbr, TextureType textureType, RenderTexture.TextureGeneration tg, Action<TField> action) where TField : Field
        {
            // The value is applied only when the field exists and is of type TField; asking for a
            // float field under a color field's name applies nothing.
            if (Fields.GetField(fieldName) is TField field)
                action(field);

            // The texture is added only when textures are allowed, a RenderTexture child exists
            // under the same name, and its slot is on; the value above is still applied either
            // way.
            if (tg != RenderTexture.TextureGeneration.Disallow && FindChild(fieldName) is RenderTexture texture && ChildSlotOn(fieldName))
                pbr.SetTexture(FromRenderTexture(texture, ChildSlotAmount(fieldName), tg), textureType);
        }

        /// <summary>
        /// Bakes the render texture to a simulated file and wraps it in a document texture,
        /// carrying the slot amount as the first alpha blend value.
        /// </summary>
        private Rhino.DocObjects.Texture FromRenderTexture(RenderTexture renderTexture, double amount, RenderTexture.TextureGeneration tg)
        {
            // SimulatedTexture(tg) provides the file that the texture's FileReference and content
            // hash point to.
            var simTex = renderTexture.SimulatedTexture(tg);
            var tex = new Rhino.DocObjects.Texture
            {
                FileReference = new FileReference(simTex.Filename, "", ContentHash.CreateFromFile(simTex.Filename), FileReferenceStatus.Unset)
            };

            tex.GetAlphaBlendValues(out var a, out var b, out var c, out var d, out var e);
            // Slot amounts are percentages: an amount of 50 gives 0.5; the other four blend values
            // are kept as read.
            a = amount / 100.0;
            tex.SetAlphaBlendValues(a, b, c, d, e);

            return tex;
        }


        /// <summary>
        /// For the mode parameters, the UI is told to show an enabled combo box with
        /// semicolon-separated choices; any other request, even for these names, goes to the base
        /// class.
        /// </summary>
        public override object GetChildSlotParameter(string contentParameterName, string extraRequirementParameter)
        {
            if(contentParameterName == "reflection.mode" || contentParameterName == "coating.mode")
            {
                if(extraRequirementParameter == "ui-hint")
                {
                    // combo box
                    return (int)Rhino.UI.Controls.PropertyUI.ComboBox;
                }
                else if(extraRequirementParameter == "control-set-enable")
                {
                    return true;
                }
                else if(extraRequirementParameter == "combo-box-contents")
                {
                    // Two choices, split on the semicolon.
                    return "PBR;Metalness";
                }
            }
            else if(contentParameterName == "emission.mode")
            {
                if (extraRequirementParameter == "ui-hint")
                {
                    // combo box
                    return (int)Rhino.UI.Controls.PropertyUI.ComboBox;
                }
                else if (extraRequirementParameter == "control-set-enable")
                {
                    return true;
                }
                else if (extraRequirementParameter == "combo-box-contents")
                {
                    return "Single Sided;Double Sided";
                }
            }
            return base.GetChildSlotParameter(contentParameterName, extraRequirementParameter);
        }

        public override bool IsCompatible(Guid renderEngineId)
        {
            // Reports compatibility with the ProRender plug-in's own id; other engines get the
            // base class answer.
            if(renderEngineId == ProRenderPlugIn.Instance.Id)
            {
                return true;
            }
            return base.IsCompatible(renderEngineId);
        }
    }
}
