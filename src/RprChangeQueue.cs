using System;
using System.Collections.Generic;
using Eto.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.ChangeQueue;
using Rhino.Runtime;
using Rhino.DocObjects.Custom;

namespace ProRender
{
	/// <summary>
	/// Bridges the render change queue to the engine. Every Apply override forwards to the engine
	/// on the change-queue thread. Hashes and checksums record what the engine currently holds.
	/// </summary>
	class RprChangeQueue : ChangeQueue
	{
		RprEngine engine;

		// Tracking for crc based updates
		uint groundplaneCrc = 0;

		// We track the hashes of the environments that have been applied
		// for the different uses, i.e. background, reflections, skylight.
		uint backgroundHash = 0;
		uint reflectionHash = 0;
		uint skylightHash = 0;

		public RprChangeQueue(System.Guid PluginID, uint docSerialNumber, ViewInfo info, DisplayPipelineAttributes attributes, RprEngine Engine, bool update)
			: base(PluginID, docSerialNumber, info, attributes, false, update)
		{
			engine = Engine;
		}

		public RprChangeQueue(System.Guid PluginID, CreatePreviewEventArgs scene, RprEngine Engine)
			: base(PluginID, scene)
		{
			engine = Engine;
		}

		protected override void NotifyEndUpdates()
		{
			engine.SignalRhinoDocChanged();
		}

		protected override void ApplyViewChange(ViewInfo viewInfo)
		{
			engine.UpdateCamera(viewInfo);
		}

		// deleted is a list of mesh unique ids
		// added is a list of Queue.Mesh objects
		protected override void ApplyMeshChanges(Guid[] deleted, List<Rhino.Render.ChangeQueue.Mesh> added)
		{
			for(var i = 0; i < deleted.Length; ++i)
			{
				engine.DeleteMesh(deleted[i]);
			}

			// Each added mesh is handed over with its id, its meshes and the change-queue record.
			// Deletions run first, so a mesh removed and re-added in one batch ends up present.
			added.ForEach(i => {engine.AddMesh(i.Id(), i.GetMeshes(), i);});
		}

		// deleted is a list of mesh instance unique ids
		// added is a list of Queue.MeshInstance objects
		protected override void ApplyMeshInstanceChanges(List<uint> deleted, List<MeshInstance> addedOrChanged)
		{
			// Deleting before adding lets a changed instance replace its earlier engine copy.
			deleted.ForEach(i => engine.DeleteMeshInstance(i));
			addedOrChanged.ForEach(i => engine.AddMeshInstance(i));
		}

		// dynamicObjectTransforms is a list of Queue.DynamicObjectTransform objects
		protected override void ApplyDynamicObjectTransforms(List<DynamicObjectTransform> dynamicObjectTransforms)
		{
			dynamicObjectTransforms.ForEach(i => engine.UpdateMeshInstance(i.MeshInstanceId, i.Transform));
		}

		// Sun will be deleted if it's not enabled
		// sun is a Rhino.Geometry.Light object that represents the sun
		protected override void ApplySunChanges(Rhino.Geometry.Light sun)
		{
			// The sun arrives through this one call whether it is being switched on or off.
			// Passing null as the second argument marks it as having no change-queue light record.
			if(sun.IsEnabled)
			{
				engine.AddLight(sun, null);
			}
			else
			{
				engine.DeleteLight(sun);
			}
		}

		// lightChanges is a list of Queue.Light objects that must be processed
		protected override void ApplyLightChanges(List<Rhino.Render.ChangeQueue.Light> lightChanges)
		{
			lightChanges.ForEach(i =>
			{
				// Change types other than added, undeleted, deleted or modified are ignored.
				if(i.ChangeType == Rhino.Render.ChangeQueue.Light.Event.Added || i.ChangeType == Rhino.Render.ChangeQueue.Light.Event.Undeleted)
				{
					engine.AddLight(i.Data, i);
				}
				else if(i.ChangeType == Rhino.Render.ChangeQueue.Light.Event.Deleted)
				{
					engine.DeleteLight(i.Data);
				}
				else if(i.ChangeType == Rhino.Render.ChangeQueue.Light.Event.Modified)
				{
					// There is currently no update API for Zalvedex ProRender. So we need to delete and
					// re-add if light is modified
					engine.DeleteLight(i.Data);
					if(i.Data.IsEnabled)
					{
						engine.AddLight(i.Data, i);
					}
				}
			});
		}

		// dynamicLightChanges is a list of Rhino.Geometry.Light objects 
		// that must be updated
		// NOTE: Rhino.Geometry.Light objects are not to be confused with
		// Rhino.Render.ChangeQueue.Light objects.
		// Each light is deleted and re-added individually.
		protected override void ApplyDynamicLightChanges(List<Rhino.Geometry.Light> dynamicLightChanges)
		{
			dynamicLightChanges.ForEach(i => 
			{
				// There is no update call for lights, so each dynamic light is removed and then
				// added again.
				engine.DeleteLight(i);
				engine.AddLight(i, null);
			});
		}

		// Material changes
		// mats is a list of Queue.Material objects
		protected override void ApplyMaterialChanges(List<Rhino.Render.ChangeQueue.Material> mats)
		{
			mats.ForEach(i => engine.UpdateMaterial(i.MeshInstanceId, i.Id));
		}

		// Environment changes
		// Works for background, reflection and skylight usage
		protected override void ApplyEnvironmentChanges(RenderEnvironment.Usage usage)
		{
			var environment = EnvironmentForid(EnvironmentIdForUsage(usage));
			if(environment != null)
			{
				// The hash is stored before the environment is added. AddEnvironment then computes
				// and stores the same hash again.
				var hash = RprUtilities.OffMainThreadHash(environment, engine.Workflow);
				SetEnvironmentHash(usage, hash);
				AddEnvironment(usage, environment);
				return;
			}

			// No environment found. Handle cases where there is no environment for given usage.
			if(usage == RenderEnvironment.Usage.Background)
			{
				// For background, call ApplyRenderSettingsChanges() with
				// QueueRenderSettings to pick up the background style.
				ApplyRenderSettingsChanges(GetQueueRenderSettings());
			}
			else
			{
				DeleteEnvironment(usage);
			}
		}

		// ground plane changes.
		protected override void ApplyGroundPlaneChanges(Rhino.Render.ChangeQueue.GroundPlane gp)
		{
			if(gp.Enabled)
			{
				// A matching checksum means the engine already holds this ground plane, so it is
				// not rebuilt. Disabling resets the stored checksum to zero so that the next
				// enabled plane is always added again.
				if(gp.Crc != groundplaneCrc)
				{
					engine.AddGroundPlane(gp);
					groundplaneCrc = gp.Crc;
				}
			}
			else
			{
				groundplaneCrc = 0;
				engine.DeleteGroundPlane();
			}
		}

		// This is the skylight.
		protected override void ApplySkylightChanges(Rhino.Render.ChangeQueue.Skylight skylight)
		{
			if(skylight.Enabled)
			{
				ApplyEnvironmentChanges(RenderEnvironment.Usage.Skylighting);
			}
			else
			{
				DeleteEnvironment(RenderEnvironment.Usage.Skylighting);
			}
		}

		// Render Settings changes
		protected override void ApplyRenderSettingsChanges(RenderSettings rs)
		{
			RenderEnvironment backgroundChange = null;

			// Pick the background according to the background style
			if(rs.BackgroundStyle == BackgroundStyle.SolidColor)
			{
				backgroundChange = RprEnvironment.FromColor(rs.BackgroundColorTop);
			}
			else if(rs.BackgroundStyle == BackgroundStyle.WallpaperImage)
			{
				var viewInfo = GetQueueView();
				if(viewInfo != null)
					backgroundChange = RprEnvironment.FromWallpaper(viewInfo);
			}
			else if(rs.BackgroundStyle == BackgroundStyle.Gradient)
			{
				backgroundChange = RprEnvironment.FromColors(rs.BackgroundColorTop, rs.BackgroundColorBottom);
			}
			else if(rs.BackgroundStyle == BackgroundStyle.Environment)
			{
				backgroundChange = EnvironmentForid(EnvironmentIdForUsage(RenderEnvironment.Usage.Background));
			}

			// Apply or re-apply background
			if(backgroundChange != null)
			{
				// This background is added straight to the engine, bypassing AddEnvironment, so
				// the stored background hash is set here by hand.
				backgroundHash = RprUtilities.OffMainThreadHash(backgroundChange, engine.Workflow);
				engine.AddEnvironment(backgroundChange, RenderEnvironment.Usage.Background);
			}

			// The engine receives the render settings even when no background was picked.
			engine.UpdateRenderSettings(rs);
		}

		// Linear workflow settings (gamma)
		protected override void ApplyLinearWorkflowChanges(LinearWorkflow lw)
		{
			engine.ApplyLinearWorflow(lw);
		}

		// Clipping plane changes
		// deleted is a list of unique ids
		// addedOrModified is a list of Queue.ClippingPlane objects
		protected override void ApplyClippingPlaneChanges(Guid[] deleted, List<ClippingPlane> addedOrModified)
		{
			// Clipping planes are passed on only at Ultra quality. At lower qualities both
			// deletions and additions are dropped.
			if(engine.Quality == RprEngine.RenderQuality.Ultra)
			{
				foreach(Guid id in deleted)
					engine.RemoveClippingPlane(id);
				foreach(ClippingPlane item in addedOrModified)
					engine.AddClippingPlane(item);
			}
		}

		// Texture Baking Related
		protected override BakingFunctions BakeFor()
		{
			// At Ultra quality every baking feature is requested except world-space based
			// mappings. Other qualities keep the base class default.
			if(engine.Quality == RprEngine.RenderQuality.Ultra)
				return BakingFunctions.All & ~BakingFunctions.WcsBasedMappings;
			else
				return base.BakeFor();
		}

		// texture baking
		protected override int BakingSize(RhinoObject ro, RenderMaterial material, TextureType type)
		{
			var setting = TextureBakingQuality.Low;
			var rs = GetQueueRenderSettings();
			if(rs != null && rs.UserDictionary != null)
			{
				// The stored integer is cast without range checks. An unknown value falls to the
				// default case and bakes at 2048, the same as Low.
				setting = (TextureBakingQuality)GetQueueRenderSettings().UserDictionary.GetInteger(RprDataConstants.TextureBakingQuality, (int)RprDataConstants.TextureBakingQualityDefault);
			}

			// Each quality step doubles the bake edge length: 2048, 4096, 8192, 16384. A square
			// bake at 16384 has 16 times the pixels of one at 4096.
			switch(setting)
			{
				case TextureBakingQuality.Low: return 2048;
				case TextureBakingQuality.Medium: return 4096;
				case TextureBakingQuality.High: return 8192;
				case TextureBakingQuality.Ultra: return 16384;
				default: return 2048;
			}
		}

		/// <summary>
		/// Clearing the stored hash marks the usage as empty, so ReapplyEnvironments skips it
		/// afterwards.
		/// </summary>
		void DeleteEnvironment(RenderEnvironment.Usage usage)
		{
			engine.DeleteEnvironment(usage);

			if(usage == RenderEnvironment.Usage.Background)
				backgroundHash = 0;
			else if(usage == RenderEnvironment.Usage.ReflectionAndRefraction)
				reflectionHash = 0;
			else if(usage == RenderEnvironment.Usage.Skylighting)
				skylightHash = 0;
		}

		/// <summary>
		/// Usages other than the three tracked ones are still added to the engine, but no hash is
		/// stored for them.
		/// </summary>
		void AddEnvironment(RenderEnvironment.Usage usage, RenderEnvironment environment)
		{
			engine.AddEnvironment(environment, usage);

			if(usage == RenderEnvironment.Usage.Background)
				backgroundHash = RprUtilities.OffMainThreadHash(environment, engine.Workflow);
			else if(usage == RenderEnvironment.Usage.ReflectionAndRefraction)
				reflectionHash = RprUtilities.OffMainThreadHash(environment, engine.Workflow);
			else if(usage == RenderEnvironment.Usage.Skylighting)
				skylightHash = RprUtilities.OffMainThreadHash(environment, engine.Workflow);
		}

		void SetEnvironmentHash(RenderEnvironment.Usage usage, uint environmentHash)
		{
			if(usage == RenderEnvironment.Usage.Background)
				backgroundHash = environmentHash;
			else if(usage == RenderEnvironment.Usage.ReflectionAndRefraction)
				reflectionHash = environmentHash;
			else if(usage == RenderEnvironment.Usage.Skylighting)
				skylightHash = environmentHash;
		}

		/// <summary>
		/// Zero means "not applied" for each usage, and it is also returned for any untracked
		/// usage.
		/// </summary>
		uint EnvironmentHash(RenderEnvironment.Usage usage)
		{
			if(usage == RenderEnvironment.Usage.Background)
				return backgroundHash;
			if(usage == RenderEnvironment.Usage.ReflectionAndRefraction)
				return reflectionHash;
			if(usage == RenderEnvironment.Usage.Skylighting)
				return skylightHash;

			return 0;
		}

		// Recreates the last background, reflection and skylight environments
		// that were applied, then re-applies the document's render settings.
		public void ReapplyEnvironments()
		{
			// Skylighting is re-applied first, then the background, then reflection and
			// refraction.
			ReapplyEnvironment(RenderEnvironment.Usage.Skylighting);
			ReapplyEnvironment(RenderEnvironment.Usage.Background);
			ReapplyEnvironment(RenderEnvironment.Usage.ReflectionAndRefraction);
			var rs = engine.Doc?.RenderSettings;
			if(rs != null)
			{
				// This runs last because the render settings may push a solid colour, gradient or
				// wallpaper background over the background environment re-added above.
				ApplyRenderSettingsChanges(rs); // to get gradient back in case of background none
			}
		}

		void ReapplyEnvironment(RenderEnvironment.Usage usage)
		{
			RenderEnvironment fromdoc = null;
			switch(usage)
			{
				case RenderEnvironment.Usage.Background: 
					fromdoc = engine.Doc?.CurrentEnvironment.ForBackground; break;
				case RenderEnvironment.Usage.ReflectionAndRefraction: 
					fromdoc = engine.Doc?.CurrentEnvironment.ForReflectionAndRefraction; break;
				case RenderEnvironment.Usage.Skylighting:   
					fromdoc = engine.Doc?.CurrentEnvironment.ForLighting; break;
			}
			// Only environments this queue has already applied are rebuilt: a zero hash marks a
			// usage that was never added or was deleted, so it stays empty instead of being
			// brought back from the document.
			if(fromdoc != null && EnvironmentHash(usage) != 0)
			{
				DeleteEnvironment(usage);
				AddEnvironment(usage, fromdoc);
			}
		}
	}
}
