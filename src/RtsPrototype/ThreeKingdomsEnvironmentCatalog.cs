/*
 * Cuts sprites for resource nodes, farm stages and scenery out of three texture atlases laid out
 * as fixed grids and loaded through Unity Resources. Each public method maps its input to an atlas
 * path and a cell index, then calls LoadCell. LoadCell slices that cell and caches the Sprite
 * under the path and index. A missing atlas makes the result null, and so does a scenery key that
 * no rule matches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public static class ThreeKingdomsEnvironmentCatalog
    {
        public const string VegetationAtlasPath="Sprites/ThreeKingdoms/Environment/VegetationAtlasTKV2";
        public const string ResourceAtlasPath="Sprites/ThreeKingdoms/Environment/ResourceAtlasTKV2";
        public const string FarmAtlasPath="Sprites/ThreeKingdoms/Environment/FarmStatesAtlasTKV2";
        /// <summary>
        /// Keys are the atlas path, "#" and the cell index. Entries are never removed, and a failed
        /// load is not stored, so a missing texture is tried again on every call.
        /// </summary>
        static readonly Dictionary<string,Sprite> Cache=new Dictionary<string,Sprite>();

        /// <summary>
        /// Checks only the resource atlas, and loads it through Resources every time the property
        /// is read.
        /// </summary>
        public static bool HasThemedResources=>Resources.Load<Texture2D>(ResourceAtlasPath)!=null;
        public static Sprite LoadResource(ResourceType type)
        {
            int index;
            // Cells are numbered row by row from the top-left of a 3x3 grid, so index 5 is the
            // last cell of the middle row. Silver and Stone share that cell, and any type not
            // listed uses cell 3.
            switch(type)
            {
                case ResourceType.Silver:index=5;break;
                case ResourceType.Herbs:index=4;break;
                case ResourceType.Iron:index=2;break;
                case ResourceType.Stone:index=5;break;
                case ResourceType.Gold:index=1;break;
                case ResourceType.Wood:index=0;break;
                default:index=3;break;
            }
            return LoadCell(ResourceAtlasPath,index,3,3,64f);
        }

        public static Sprite LoadResourceKind(ResourceType type,string kind)
        {
            // A null kind becomes an empty string so the Equals calls cannot throw; it then
            // matches no kind and falls through to the type rules.
            kind=kind??string.Empty;
            // The kind is checked before the type, so a matching kind overrides it. tin_mine and
            // iron_mine share cell 2, and silver_mine and stone_quarry share cell 5.
            if(kind.Equals("tin_mine",System.StringComparison.OrdinalIgnoreCase))return LoadCell(ResourceAtlasPath,2,3,3,64f);
            if(kind.Equals("silver_mine",System.StringComparison.OrdinalIgnoreCase))return LoadCell(ResourceAtlasPath,5,3,3,64f);
            if(kind.Equals("stone_quarry",System.StringComparison.OrdinalIgnoreCase))return LoadCell(ResourceAtlasPath,5,3,3,64f);
            if(kind.Equals("gold_mine",System.StringComparison.OrdinalIgnoreCase))return LoadCell(ResourceAtlasPath,1,3,3,64f);
            if(kind.Equals("iron_mine",System.StringComparison.OrdinalIgnoreCase))return LoadCell(ResourceAtlasPath,2,3,3,64f);
            // Herbs with no matching kind take vegetation cell 8 rather than resource cell 4,
            // which LoadResource would pick.
            if(type==ResourceType.Herbs)return LoadCell(VegetationAtlasPath,8,3,3,64f);
            return LoadResource(type);
        }

        public static Sprite LoadFarmStage(int stage)
        {
            // The farm atlas is 3 columns by 2 rows, giving six stages numbered 0 to 5. Stages
            // outside that range are clamped, so -1 shows stage 0 and 9 shows stage 5.
            return LoadCell(FarmAtlasPath,Mathf.Clamp(stage,0,5),3,2,64f);
        }

        public static Sprite LoadScenery(string key)
        {
            if(string.IsNullOrEmpty(key))return null;
            int index;
            if(key.StartsWith("Tree"))
            {
                // Example: "Tree3" parses to 3 and picks cell 2. "Tree" or a non-numeric suffix
                // leaves the number at 0, which clamps to cell 0. "Tree12" clamps to cell 5, the
                // same cell Bush uses.
                int number=0;if(key.Length>4)int.TryParse(key.Substring(4),out number);
                index=Mathf.Clamp(number-1,0,5);
                return LoadCell(VegetationAtlasPath,index,3,3,64f);
            }
            // Matching is case-sensitive. A Rock key ending in "2" uses resource cell 5, and any
            // other Rock key uses cell 2.
            if(key.StartsWith("Bush"))index=5;
            else if(key.StartsWith("Grass"))index=6;
            else if(key=="Stump")index=7;
            else if(key.StartsWith("Flower"))index=8;
            else if(key.StartsWith("Rock"))return LoadCell(ResourceAtlasPath,key.EndsWith("2")?5:2,3,3,64f);
            else if(key=="RiceSheaves")return LoadCell(ResourceAtlasPath,4,3,3,64f);
            else if(key=="SupplyCart")return LoadCell(ResourceAtlasPath,6,3,3,64f);
            else if(key=="VillageWell")return LoadCell(ResourceAtlasPath,7,3,3,64f);
            else if(key=="RoadShrine")return LoadCell(ResourceAtlasPath,8,3,3,64f);
            else return null;
            // Only the Bush, Grass, Stump and Flower branches reach this line; every other branch
            // has already returned.
            return LoadCell(VegetationAtlasPath,index,3,3,64f);
        }

        static Sprite LoadCell(string resourcePath,int index,int columns,int rows,float pixelsPerUnit)
        {
            string key=resourcePath+"#"+index;Sprite cached;if(Cache.TryGetValue(key,out cached))return cached;
            Texture2D texture=Resources.Load<Texture2D>(resourcePath);if(texture==null)return null;
            // These settings change the shared texture itself, so they apply to every sprite cut
            // from it.
            texture.filterMode=FilterMode.Bilinear;texture.wrapMode=TextureWrapMode.Clamp;
            // Example: index 7 in a 3x3 grid gives column 1 and row 2. Rows are counted from the
            // top, but texture rects start at the bottom, so y is (3-1-2)*cellH = 0.
            int col=index%columns;int row=index/columns;
            float cellW=texture.width/(float)columns;float cellH=texture.height/(float)rows;
            Rect rect=new Rect(col*cellW,(rows-1-row)*cellH,cellW,cellH);
            // The pivot is centred horizontally and sits 3.5% of the cell height above its bottom
            // edge.
            Sprite sprite=Sprite.Create(texture,rect,new Vector2(0.5f,0.035f),pixelsPerUnit,0,SpriteMeshType.FullRect);
            sprite.name=key.Replace('/','_');Cache[key]=sprite;return sprite;
        }
    }
}
