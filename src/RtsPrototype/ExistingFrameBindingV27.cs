/*
 * Serializable plain data record tying a string key and source path to UV, world-size, height and
 * mirroring values, with no behavior.
 */
using System;
using UnityEngine;

namespace RtsPrototype
{
    [Serializable]
    public sealed class ExistingFrameBindingV27
    {
        public string key;
        public string sourcePath;
        public Rect uv;
        public Vector2 worldSize;
        public float centerHeight;
        public bool mirrored;
    }
}
