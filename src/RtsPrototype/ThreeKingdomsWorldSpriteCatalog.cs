/*
 * Maps unit roles, and officer faction and rank, to sprite specs: an atlas resource path, a UV
 * rect for one cell, a world size and a centre height. Every atlas is a grid addressed from its
 * top-left cell, and CellTopDown converts that to Unity's bottom-left UV origin. The base unit
 * atlas is 3×3, the elite atlas 3×2, and the officer atlas 3×3 with one row per faction and one
 * column per rank.
 */
using System;
using UnityEngine;

namespace RtsPrototype
{
    public static class ThreeKingdomsWorldSpriteCatalog
    {
        /// <summary>
        /// Uv is a normalised rect, 0 to 1, within the texture at ResourcePath.
        /// </summary>
        public readonly struct UnitSpriteSpec
        {
            public readonly string ResourcePath;
            public readonly Rect Uv;
            public readonly Vector2 Size;
            public readonly float CenterHeight;
            public UnitSpriteSpec(string resourcePath, Rect uv, Vector2 size, float centerHeight) { ResourcePath = resourcePath; Uv = uv; Size = size; CenterHeight = centerHeight; }
        }

        public readonly struct OfficerSpriteSpec
        {
            public readonly string ResourcePath;
            public readonly Rect Uv;
            public readonly Vector2 Size;
            public readonly float CenterHeight;
            public OfficerSpriteSpec(string resourcePath, Rect uv, Vector2 size, float centerHeight) { ResourcePath = resourcePath; Uv = uv; Size = size; CenterHeight = centerHeight; }
        }

        /// <summary>
        /// Returns false for every role.
        /// </summary>
        public static bool UsesUniversalNgoUnitArt(RtsUnitRole role)
        {
            return false;
        }

        /// <summary>
        /// Returns true for every role.
        /// </summary>
        public static bool UsesStaticRoleAtlas(RtsUnitRole role) => true;

        public static UnitSpriteSpec GetUnit(RtsUnitRole role)
        {
            switch (role)
            {
                // Indexes run left to right, top down: index 4 is column 1, row 1.
                case RtsUnitRole.Worker: return Base(0, new Vector2(2.38f, 2.82f), 1.18f);
                case RtsUnitRole.Swordsman: return Base(1, new Vector2(2.42f, 2.82f), 1.12f);
                case RtsUnitRole.Archer:
                case RtsUnitRole.FemaleArcher: return Base(2, new Vector2(2.45f, 2.82f), 1.12f);
                case RtsUnitRole.Cavalry: return Base(3, new Vector2(3.05f, 3.28f), 1.34f);
                case RtsUnitRole.Scout: return Base(4, new Vector2(2.32f, 2.72f), 1.08f);
                case RtsUnitRole.Healer: return Base(5, new Vector2(2.35f, 2.92f), 1.16f);
                case RtsUnitRole.Pikeman:
                case RtsUnitRole.FemalePikeman: return Base(6, new Vector2(2.52f, 2.88f), 1.14f);
                case RtsUnitRole.Crossbowman: return Base(7, new Vector2(2.48f, 2.82f), 1.12f);
                case RtsUnitRole.Siege: return Base(8, new Vector2(3.45f, 3.05f), 1.14f);
                // V2.3 phẩm cấp đặc chủng: dàn trường tinh nhuệ cho Tây Hà/Thanh Châu/Nam Trung.
                case RtsUnitRole.RoyalGuard: return Elite(0, new Vector2(2.58f, 2.95f), 1.16f);
                case RtsUnitRole.IronJuggernaut: return Elite(1, new Vector2(2.78f, 3.05f), 1.18f);
                case RtsUnitRole.LongbowRanger: return Elite(2, new Vector2(2.55f, 2.95f), 1.16f);
                case RtsUnitRole.SteppeLancer: return Elite(3, new Vector2(3.15f, 3.35f), 1.34f);
                // Any other role reuses the swordsman cell with a slightly smaller size.
                default: return Base(1, new Vector2(2.4f, 2.8f), 1.12f);
            }
        }

        public static OfficerSpriteSpec GetOfficer(string faction, CommandStaffRole role)
        {
            int row = FactionRow(faction);
            // Commander is column 0, Deputy column 1, and every other rank column 2.
            int col = role == CommandStaffRole.Commander ? 0 : role == CommandStaffRole.Deputy ? 1 : 2;
            Vector2 size = role == CommandStaffRole.Commander ? new Vector2(3.55f, 5.72f) : role == CommandStaffRole.Strategist ? new Vector2(2.45f, 5.12f) : new Vector2(2.65f, 5.12f);
            // Example: a commander is 5.72 tall, so its centre sits at 2.86 + 0.12 = 2.98.
            float center = size.y * 0.5f + 0.12f;
            return new OfficerSpriteSpec("Sprites/ThreeKingdoms/OfficerAtlasTKV2", CellTopDown(col, row, 3, 3), size, center);
        }

        private static UnitSpriteSpec Base(int index, Vector2 size, float centerHeight)
        {
            return new UnitSpriteSpec("Sprites/ThreeKingdoms/UnitBaseAtlasTKV2", CellTopDown(index % 3, index / 3, 3, 3), size, centerHeight);
        }

        private static UnitSpriteSpec Elite(int index, Vector2 size, float centerHeight)
        {
            return new UnitSpriteSpec("Sprites/ThreeKingdoms/UnitEliteAtlasTKV2", CellTopDown(index % 3, index / 3, 3, 2), size, centerHeight);
        }

        private static int FactionRow(string faction)
        {
            // Matching ignores case; null or any other faction gets row 0.
            if (string.Equals(faction, "shu", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(faction, "wu", StringComparison.OrdinalIgnoreCase)) return 2;
            return 0;
        }

        private static Rect CellTopDown(int column, int rowFromTop, int columns, int rows)
        {
            float w = 1.0f / columns, h = 1.0f / rows;
            // Example: column 1, row 0 of a 3×3 grid gives (0.333, 0.667, 0.333, 0.333); elite
            // column 0, row 1 of a 3×2 grid gives y = 0.
            return new Rect(column * w, (rows - 1 - rowFromTop) * h, w, h);
        }
    }
}
