/*
 * Abstract visual scene item tied to an owning scene item, joining that owner's scene and exposing
 * a readable and writable world transform.
 */
using Eltador.SceneModel;
using GlmSharp;

namespace Eltador.ViewModels.SiteContext
{
    public abstract class SiteContextPlaceholderItem : VisualSceneItem
    {
        /// <summary>
        /// The owning element of this placeholder.
        /// </summary>
        public SceneItem Owner => owner;
        private SceneItem owner;

        /// <summary>
        /// The owner must not be null, because its Scene is read to build the base item before the
        /// owner is stored.
        /// </summary>
        protected SiteContextPlaceholderItem(SceneItem owner)
            : base(owner.Scene)
        {
            this.owner = owner;
        }

        public new mat4 WorldTransform
        {
            get => base.WorldTransform;
            set => base.WorldTransform = value;
        }
    }
}
