/*
 * Holds serializable settings for a visual profile. Each RtsVisualProfileV19 carries an
 * identifier, kind and key, a portrait and resource path, one path per animation state and facing
 * direction plus a death path, a position offset, and display values such as scale, frame rate and
 * billboard use. The collection wraps a list of these profiles so they can be serialized as one
 * object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    [Serializable]
    public sealed class RtsVisualProfileV19
    {
        public string id;
        public string kind;
        public string key;
        public string resourcePath;
        public string portraitPath;

        public string idleDownPath;
        public string idleUpPath;
        public string idleLeftPath;
        public string idleRightPath;

        public string walkDownPath;
        public string walkUpPath;
        public string walkLeftPath;
        public string walkRightPath;

        public string attackDownPath;
        public string attackUpPath;
        public string attackLeftPath;
        public string attackRightPath;

        public string workDownPath;
        public string workUpPath;
        public string workLeftPath;
        public string workRightPath;
        public string deathPath;
        /// <summary>
        /// The offsets are stored per axis as plain floats, not as a Vector3.
        /// </summary>
        public float offsetX;
        public float offsetY;
        public float offsetZ;
        /// <summary>
        /// The initializers give the values a newly constructed profile starts with.
        /// </summary>
        public string faction = "Any";
        public float animationFps = 6f;
        public float pixelsPerUnit = 100f;
        public float heroScale = 1.15f;
        public float cavalryScale = 1.20f;
        public bool groundShadow = true;

        public string factionSkin = "Any";
        public float scale = 1f;
        public bool billboard = true;
        public bool hideFallbackWhenLoaded = true;
    }

    [Serializable]
    public sealed class RtsVisualProfileCollectionV19
    {
        /// <summary>
        /// Initialized so a newly constructed collection has an empty list rather than null.
        /// </summary>
        public List<RtsVisualProfileV19> profiles = new List<RtsVisualProfileV19>();
    }
}
