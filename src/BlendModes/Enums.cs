using UnityEngine;

namespace BlendModes {
    /// <summary>
    ///         Which type of object is this script attached to.
    ///     This determines which built-in color swap shader will be used.
    /// </summary>
    public enum ObjectType
    {
        /// <summary>
        /// Unknown comes first, so it is the default value of an unset field.
        /// </summary>
        Unknown,
        UIDefault,
        UIDefaultFont,
        SpriteDefault,
        MeshDefault,
        ParticleDefault,
        /// <summary>
        /// ScreenOverlay works on the whole screen rather than one object, and the RenderMode
        /// remarks say GrabPass is then not the faster choice.
        /// </summary>
        ScreenOverlay,
    };

    /// <summary>
    ///         Which rendering technique should be used to make the effect.
    ///     Typically GrabPass will be the best performance (except for when using ScreenOverlay),
    ///     however in certain circumstances you may prefer Framebuffer to a stand-alone GrabPass.
    ///     Another practical example where Framebuffer gets the edge over GrabPass is when using more
    ///     than one GrabPass in Unity 2019.2 or earlier, which is not permitted.
    /// </summary>
    public enum RenderMode
    {
        /// <summary>
        /// Grab is usually fastest, except when the object type is ScreenOverlay.
        /// </summary>
        Grab,
        UnifiedGrab,
        /// <summary>
        /// Framebuffer avoids the limit of one GrabPass in Unity 2019.2 and earlier.
        /// </summary>
        Framebuffer,
        Overlay,
    }

    /// <summary>
    /// A flags enum: Disabled is 0, meaning no bits set, so test the two mask bits one at a time.
    /// </summary>
    [System.Flags]
    public enum MaskMode {
        Disabled = 0,
        NothingButMask = 1 << 0,
        /// <summary>
        /// Setting this bit and NothingButMask together gives 3, a mix the names themselves call
        /// contradictory.
        /// </summary>
        EverythingButMask = 1 << 1
    }

    public enum MaskBehaviour {
        /// <summary>
        /// Cutout is the default value, since it is listed first.
        /// </summary>
        Cutout,
        Normal,
    }
}
