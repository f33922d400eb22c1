using System;
using RadeonProRender;

namespace ProRender
{
    /// <summary>
    /// An environment light that RprEnvironmentHandler sets as the scene's environment light or
    /// attaches to it as an override.
    /// </summary>
    interface IEnvironment
    {
        IntPtr LightPtr { get; }
        void Destroy();
        void MakeSceneLight();
        void AttachEnvironment(Rpr.Light Override, IntPtr CurrentEnvironmentLight);
        void DetachEnvironment();
        bool HasCustomAttachDetach();
        void CustomAttach();
    }
}
