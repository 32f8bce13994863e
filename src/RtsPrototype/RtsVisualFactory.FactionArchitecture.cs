/*
 * Decorates procedural RTS building models by adding primitive child parts to a group transform
 * through CreatePart and CreateBanner. Every offset and scale is a fraction of the building's size
 * vector, so the details follow the body's footprint and height. Separate helpers add
 * fortification, faction, eave, plaque and accent parts, each keyed on building type and faction.
 * ApplyBuildingMaterialsV5 then picks a texture for every renderer under the group from keywords
 * in its part name, so it only affects parts that already exist when it runs.
 * ApplyBuildingCoreMaterialV5 textures and tints the root's own renderer instead.
 */
using UnityEngine;

namespace RtsPrototype
{
    public static partial class RtsVisualFactory
    {
        /// <summary>
        /// Adds fortification detail for five building types and returns without adding anything
        /// for the rest. TownCenter and Stronghold both fall through to the last branch, which
        /// builds a walled precinct.
        /// </summary>
        private static void AddFortificationArchitectureV8(Transform group, RtsBuildingType type, Vector3 size, Color accent)
        {
            if (type != RtsBuildingType.Wall && type != RtsBuildingType.Gate && type != RtsBuildingType.WatchTower && type != RtsBuildingType.TownCenter && type != RtsBuildingType.Stronghold) return;
            // These colors only set each part's base color. Textures come later from part names,
            // so "V8 Wall Rammed Face" gets the rammed-earth texture because "rammed" is checked
            // before "wall".
            Color rammed = new Color(0.47f, 0.4f, 0.3f), greyStone = new Color(0.38f, 0.38f, 0.36f), timber = new Color(0.28f, 0.1f, 0.045f), roof = new Color(0.31f, 0.075f, 0.045f);
            if (type == RtsBuildingType.Wall)
            {
                // Adding 0.3 and 0.34 to the footprint makes the base overhang the face by 0.15 on
                // each end and 0.17 on each side.
                CreatePart(group, PrimitiveType.Cube, "V8 Wall Stone Base", new Vector3(0,-size.y*.44f,0), new Vector3(size.x+.3f,.24f,size.z+.34f), greyStone);
                CreatePart(group, PrimitiveType.Cube, "V8 Wall Rammed Face", new Vector3(0,-.03f,0), new Vector3(size.x*.96f,size.y*.72f,size.z*.92f), rammed);
                CreatePart(group, PrimitiveType.Cube, "V8 Wall Patrol Walk", new Vector3(0,size.y*.4f,0), new Vector3(size.x+.18f,.16f,size.z+.54f), new Color(.33f,.29f,.23f));
                // In C#, -3 % 2 is -1, so only i = -2, 0 and 2 pass the even test. That gives
                // three merlon pairs, front and rear. For size.x = 7 they sit at x = -2, 0 and 2.
                for (int i=-3;i<=3;i++){float x=i*size.x/7f; if(i%2==0){CreatePart(group,PrimitiveType.Cube,"V8 Wall Front Merlon",new Vector3(x,size.y*.57f,-size.z*.48f),new Vector3(size.x*.1f,.46f,.26f),greyStone);CreatePart(group,PrimitiveType.Cube,"V8 Wall Rear Merlon",new Vector3(x,size.y*.57f,size.z*.48f),new Vector3(size.x*.1f,.46f,.26f),greyStone);}}
                // side takes only -1 and 1, mirroring one end post at each end of the wall.
                for(int side=-1;side<=1;side+=2)CreatePart(group,PrimitiveType.Cylinder,"V8 Wall End Post",new Vector3(side*size.x*.47f,size.y*.08f,0),new Vector3(.2f,size.y*.62f,.2f),greyStone);
            }
            else if (type == RtsBuildingType.Gate)
            {
                // The body is 1.55 times the footprint depth, so its front face sits at
                // -0.775·size.z. The opening at -0.82·size.z sits just in front of that face.
                CreatePart(group, PrimitiveType.Cube, "V8 Gatehouse Body", new Vector3(0,.18f,0), new Vector3(size.x*.92f,size.y*.86f,size.z*1.55f), rammed);
                CreatePart(group, PrimitiveType.Cube, "V8 Gate Opening", new Vector3(0,-.18f,-size.z*.82f), new Vector3(size.x*.32f,size.y*.62f,.28f), new Color(.12f,.055f,.025f));
                // Each mirrored side gets a tower, a deck, a roof and a banner. Deck and roof
                // sizes are fixed, not scaled by size, so they overhang small gates more than
                // large ones.
                for(int side=-1;side<=1;side+=2){CreatePart(group,PrimitiveType.Cylinder,"V8 Gate Side Tower",new Vector3(side*size.x*.43f,.22f,0),new Vector3(.62f,size.y*.88f,.62f),greyStone);CreatePart(group,PrimitiveType.Cube,"V8 Gate Tower Deck",new Vector3(side*size.x*.43f,size.y*.72f,0),new Vector3(1.35f,.14f,1.25f),timber);CreatePart(group,PrimitiveType.Cube,"V8 Gate Tower Roof",new Vector3(side*size.x*.43f,size.y*.88f,0),new Vector3(1.58f,.16f,1.48f),roof);CreateBanner(group,new Vector3(side*size.x*.44f,size.y*1.05f,-size.z*.6f),accent);}
                // The upper hall and its roof span the gap between the two towers, whose centers
                // are at ±0.43·size.x.
                CreatePart(group,PrimitiveType.Cube,"V8 Gate Upper Hall",new Vector3(0,size.y*.74f,0),new Vector3(size.x*.48f,size.y*.35f,size.z*1.25f),timber);
                CreatePart(group,PrimitiveType.Cube,"V8 Gate Upper Roof",new Vector3(0,size.y*.99f,0),new Vector3(size.x*.62f,.18f,size.z*1.58f),roof);
            }
            else if (type == RtsBuildingType.WatchTower)
            {
                CreatePart(group,PrimitiveType.Cube,"V8 Watch Tower Stone Foot",new Vector3(0,-size.y*.43f,0),new Vector3(size.x*.88f,.26f,size.z*.88f),greyStone);
                // The nested loops give four legs, one at each (±0.28·size.x, ±0.28·size.z)
                // corner.
                for(int x=-1;x<=1;x+=2)for(int z=-1;z<=1;z+=2)CreatePart(group,PrimitiveType.Cylinder,"V8 Watch Timber Leg",new Vector3(x*size.x*.28f,.05f,z*size.z*.28f),new Vector3(.15f,size.y*.62f,.15f),timber);
                // At 1.1 times the footprint, the deck overhangs the legs and stone foot on all
                // sides.
                CreatePart(group,PrimitiveType.Cube,"V8 Watch Fighting Deck",new Vector3(0,size.y*.48f,0),new Vector3(size.x*1.1f,.18f,size.z*1.1f),new Color(.34f,.27f,.2f));
                CreatePart(group,PrimitiveType.Cube,"V8 Watch Pavilion",new Vector3(0,size.y*.68f,0),new Vector3(size.x*.72f,size.y*.32f,size.z*.72f),timber);
                CreatePart(group,PrimitiveType.Cube,"V8 Watch Pavilion Roof",new Vector3(0,size.y*.91f,0),new Vector3(size.x*1.02f,.16f,size.z*1.02f),roof);
                CreateBanner(group,new Vector3(0,size.y*1.1f,-size.z*.18f),accent);
            }
            else
            {
                // Runs once per corner, four corners in all.
                for(int x=-1;x<=1;x+=2)for(int z=-1;z<=1;z+=2)
                {
                    Vector3 corner=new Vector3(x*size.x*.48f,-size.y*.14f,z*size.z*.45f);
                    CreatePart(group,PrimitiveType.Cylinder,"V8 Precinct Corner Tower",corner,new Vector3(.42f,size.y*.48f,.42f),greyStone);
                    // The roof is placed relative to the tower's corner position, not to the group
                    // origin.
                    CreatePart(group,PrimitiveType.Cube,"V8 Corner Tower Roof",corner+new Vector3(0,size.y*.37f,0),new Vector3(1.05f,.14f,1.05f),roof);
                }
                CreatePart(group,PrimitiveType.Cube,"V8 Precinct Front Wall",new Vector3(0,-size.y*.26f,-size.z*.49f),new Vector3(size.x*.78f,size.y*.24f,.2f),rammed);
                // At -0.6·size.z, the gate stands slightly in front of the front wall, which sits
                // at -0.49·size.z.
                CreatePart(group,PrimitiveType.Cube,"V8 Precinct Gate",new Vector3(0,-size.y*.24f,-size.z*.6f),new Vector3(size.x*.2f,size.y*.3f,.18f),new Color(.14f,.055f,.025f));
            }
        }

        /// <summary>
        /// Stacks up to three gabled roof tiers. Each tier rises by 0.115·size.y and shrinks by 13%
        /// before a fixed 0.72 overhang is added. For size (4,4,4) and two layers, tier 0 is at y =
        /// 2.04 with width 4.72, and tier 1 is at y = 2.5 with width 4.2.
        /// </summary>
        private static void CreateLayeredEaves(Transform group, Vector3 size, Color color, int layers)
        {
            // Requests below 1 still draw one tier, and requests above 3 draw three.
            layers = Mathf.Clamp(layers, 1, 3);
            for(int i=0;i<layers;i++)
            {
                float y=size.y*(.51f+i*.115f);
                float scale=1f-i*.13f;
                float depth=size.z*scale+.72f;
                float width=size.x*scale+.72f;
                // Two slabs, each 0.56 of the tier width, are offset ±0.19·width and tilted ±22°
                // about z to form the two roof pitches. Their "Eave" names route them to the roof
                // texture.
                CreatePart(group,PrimitiveType.Cube,"V4 Eave Left "+i,new Vector3(-width*.19f,y,0),new Vector3(width*.56f,.18f,depth),color).transform.localRotation=Quaternion.Euler(0,0,-22);
                CreatePart(group,PrimitiveType.Cube,"V4 Eave Right "+i,new Vector3(width*.19f,y,0),new Vector3(width*.56f,.18f,depth),color).transform.localRotation=Quaternion.Euler(0,0,22);
                // The small tips sit at the outer width edges, 0.39·depth toward the front, with
                // extra tilt about x and z.
                CreatePart(group,PrimitiveType.Cube,"V4 Eave Tip L "+i,new Vector3(-width*.5f,y+.08f,-depth*.39f),new Vector3(.34f,.1f,.45f),color).transform.localRotation=Quaternion.Euler(-8,0,-18);
                CreatePart(group,PrimitiveType.Cube,"V4 Eave Tip R "+i,new Vector3(width*.5f,y+.08f,-depth*.39f),new Vector3(.34f,.1f,.45f),color).transform.localRotation=Quaternion.Euler(-8,0,18);
            }
        }

        /// <summary>
        /// Skips Farm, Wall, Gate and RecruitmentHall. Wei, Shu and Wu each get their own branch,
        /// and any other faction value gets only the final beam.
        /// </summary>
        private static void AddFactionArchitectureV5(Transform group, RtsBuildingType type, Vector3 size, RtsFaction faction)
        {
            if(type==RtsBuildingType.Farm||type==RtsBuildingType.Wall||type==RtsBuildingType.Gate||type==RtsBuildingType.RecruitmentHall)return;
            if(faction==RtsFaction.Wei)
            {
                CreatePart(group,PrimitiveType.Cube,"Wei V5 Stone Plinth",new Vector3(0,-size.y*.465f,.06f),new Vector3(size.x*.96f,.11f,size.z*.9f),new Color(.38f,.39f,.40f));
                CreatePart(group,PrimitiveType.Cube,"Wei V5 Upper Beam",new Vector3(0,size.y*.46f,-size.z*.52f),new Vector3(size.x*.84f,.12f,.12f),new Color(.10f,.11f,.12f));
                // Only these four types get the pair of guard standards, one on each side of the
                // front.
                if(type==RtsBuildingType.TownCenter||type==RtsBuildingType.Barracks||type==RtsBuildingType.WatchTower||type==RtsBuildingType.Armory)for(int side=-1;side<=1;side+=2)CreatePart(group,PrimitiveType.Cube,"Wei V5 Guard Standard",new Vector3(side*size.x*.43f,.30f,-size.z*.63f),new Vector3(.38f,.72f,.08f),new Color(.25f,.29f,.34f));
            }
            else if(faction==RtsFaction.Shu)
            {
                // Mirrors a bamboo column and a bamboo rail on each side.
                for(int side=-1;side<=1;side+=2){float x=side*size.x*.47f;CreatePart(group,PrimitiveType.Cylinder,"Shu V5 Bamboo Column",new Vector3(x,.05f,-size.z*.31f),new Vector3(.075f,size.y*.38f,.075f),new Color(.23f,.43f,.17f));CreatePart(group,PrimitiveType.Cube,"Shu V5 Bamboo Rail",new Vector3(x,-.16f,-size.z*.48f),new Vector3(.10f,.10f,size.z*.55f),new Color(.25f,.39f,.15f));}
                CreatePart(group,PrimitiveType.Cube,"Shu V5 Warm Beam",new Vector3(0,size.y*.43f,-size.z*.515f),new Vector3(size.x*.74f,.11f,.11f),new Color(.40f,.22f,.075f));
            }
            else if(faction==RtsFaction.Wu)
            {
                CreatePart(group,PrimitiveType.Cube,"Wu V5 Raised Timber Deck",new Vector3(0,-size.y*.43f,-size.z*.10f),new Vector3(size.x*.89f,.12f,size.z*.78f),new Color(.35f,.18f,.07f));
                CreatePart(group,PrimitiveType.Cube,"Wu V5 Vermilion Beam",new Vector3(0,size.y*.43f,-size.z*.515f),new Vector3(size.x*.78f,.12f,.11f),new Color(.48f,.10f,.055f));
                // Mirrors a lantern and a front rail on each side. The rail names send these parts
                // to the faction wood texture.
                for(int side=-1;side<=1;side+=2){CreatePart(group,PrimitiveType.Cylinder,"Wu V5 Lantern",new Vector3(side*size.x*.37f,.27f,-size.z*.61f),new Vector3(.16f,.22f,.16f),new Color(.67f,.18f,.075f));CreatePart(group,PrimitiveType.Cube,"Wu V5 Front Rail",new Vector3(side*size.x*.29f,-.22f,-size.z*.67f),new Vector3(size.x*.26f,.10f,.10f),new Color(.38f,.12f,.055f));}
            }
            else CreatePart(group,PrimitiveType.Cube,"Han V5 Vermilion Beam",new Vector3(0,size.y*.43f,-size.z*.515f),new Vector3(size.x*.76f,.11f,.11f),new Color(.43f,.10f,.055f));
        }

        /// <summary>
        /// Returns early when root is null or has no Renderer. Stone goes to Wall, Gate, WatchTower
        /// and Armory, rammed earth to Farm, and warm plaster to every other type. Nothing changes
        /// if the chosen texture fails to load.
        /// </summary>
        private static void ApplyBuildingCoreMaterialV5(GameObject root,RtsBuildingType type,RtsFaction faction)
        {
            Renderer r=root!=null?root.GetComponent<Renderer>():null;if(r==null)return;
            Texture2D tex;
            if(type==RtsBuildingType.Wall || type==RtsBuildingType.Gate || type==RtsBuildingType.WatchTower || type==RtsBuildingType.Armory)tex=Resources.Load<Texture2D>("BuildingTextures/StoneBlocks");
            else if(type==RtsBuildingType.Farm)tex=Resources.Load<Texture2D>("BuildingTextures/RammedEarth");
            else tex=Resources.Load<Texture2D>("BuildingTextures/PlasterWarm");
            if(tex!=null)
            {
                // Reading Renderer.material gives this renderer its own material instance, so the
                // texture and tint do not spread to other objects sharing the material.
                r.material.mainTexture=tex;r.material.mainTextureScale=new Vector2(2,2);
                Color tint=faction==RtsFaction.Wu?new Color(.82f,.78f,.70f):faction==RtsFaction.Shu?new Color(.88f,.86f,.72f):faction==RtsFaction.Wei?new Color(.82f,.84f,.86f):new Color(.90f,.82f,.70f);
                // Wall, Gate and WatchTower drop the faction tint to pure white. Armory also uses
                // stone but keeps its faction tint.
                if(type==RtsBuildingType.Wall||type==RtsBuildingType.Gate||type==RtsBuildingType.WatchTower)tint=Color.white;
                r.material.color=tint;
            }
        }

        /// <summary>
        /// Loads the roof and wood textures chosen by faction, plus shared stone, rammed-earth and
        /// plaster textures. It then walks every renderer under the group, inactive ones included.
        /// Wood is WoodRed for Wu, WoodDark for Wei, and WoodWarm for Shu and any other faction.
        /// </summary>
        private static void ApplyBuildingMaterialsV5(Transform group,RtsBuildingType type,RtsFaction faction)
        {
            string roofFile= faction==RtsFaction.Wu?"RoofTiles_Wu":faction==RtsFaction.Shu?"RoofTiles_Shu":faction==RtsFaction.Wei?"RoofTiles_Wei":"RoofTiles_Han";
            Texture2D roof=Resources.Load<Texture2D>("BuildingTextures/"+roofFile);
            Texture2D wood=Resources.Load<Texture2D>("BuildingTextures/"+(faction==RtsFaction.Wu?"WoodRed":faction==RtsFaction.Wei?"WoodDark":"WoodWarm"));
            Texture2D stone=Resources.Load<Texture2D>("BuildingTextures/StoneBlocks");
            Texture2D rammed=Resources.Load<Texture2D>("BuildingTextures/RammedEarth");
            Texture2D plaster=Resources.Load<Texture2D>("BuildingTextures/PlasterWarm");
            foreach(Renderer r in group.GetComponentsInChildren<Renderer>(true))
            {
                // Lowercasing makes the keyword checks ignore case.
                if(r==null)continue;string n=r.gameObject.name.ToLowerInvariant();Texture2D chosen=null;Vector2 scale=Vector2.one;
                // The checks run in a fixed order and the first match wins: roof, stone, rammed
                // earth, wood, plaster. "V8 Gate Tower Roof" gets the roof texture, "V8 Wall End
                // Post" gets wood rather than plaster, and "V8 Watch Timber Leg" matches nothing.
                if(n.Contains("roof")||n.Contains("eave")||n.Contains("tile")){chosen=roof;scale=new Vector2(2.2f,1.6f);}
                else if(n.Contains("stone")||n.Contains("plinth")||n.Contains("foundation")||n.Contains("crenel")||n.Contains("tower base")){chosen=stone;scale=new Vector2(1.8f,1.4f);}
                else if(n.Contains("rammed")||n.Contains("earth")||n.Contains("ground")||n.Contains("courtyard")||n.Contains("yard")||n.Contains("apron")){chosen=rammed;scale=new Vector2(2,2);}
                else if(n.Contains("beam")||n.Contains("post")||n.Contains("column")||n.Contains("door")||n.Contains("rail")||n.Contains("rack")||n.Contains("deck")||n.Contains("table")||n.Contains("cabinet")||n.Contains("porch")||n.Contains("gantry")){chosen=wood;scale=new Vector2(1.6f,1.6f);}
                else if(n.Contains("screen")||n.Contains("wall")||n.Contains("hall")){chosen=plaster;scale=new Vector2(1.4f,1.4f);}
                // A part with no keyword match, or whose matched texture failed to load, keeps its
                // current material.
                if(chosen!=null){r.material.mainTexture=chosen;r.material.mainTextureScale=scale;}
            }
        }

        /// <summary>
        /// Adds a front plaque with a single Han character for each mapped type. Farm, Wall and
        /// Gate are skipped, and so is any type with no character in the map below.
        /// </summary>
        private static void AddBuildingNamePlaqueV5(Transform group,RtsBuildingType type,Vector3 size)
        {
            if(type==RtsBuildingType.Farm||type==RtsBuildingType.Wall||type==RtsBuildingType.Gate)return;
            string han=type==RtsBuildingType.TownCenter?"府":type==RtsBuildingType.Cooperative?"合":type==RtsBuildingType.AgriculturalExtensionCenter?"農":type==RtsBuildingType.House?"宅":type==RtsBuildingType.Barracks?"營":type==RtsBuildingType.WatchTower?"樓":type==RtsBuildingType.Stable?"騎":type==RtsBuildingType.Market?"市":type==RtsBuildingType.Blacksmith?"鍛":type==RtsBuildingType.Granary?"倉":type==RtsBuildingType.LumberCamp?"木":type==RtsBuildingType.MiningCamp?"礦":type==RtsBuildingType.Temple?"學":type==RtsBuildingType.SiegeWorkshop?"械":type==RtsBuildingType.Wonder?"鼎":type==RtsBuildingType.RecruitmentHall?"賢":type==RtsBuildingType.HouseholdOffice?"戶":type==RtsBuildingType.Armory?"武":"";
            if(string.IsNullOrEmpty(han))return;
            // The plaque width is 0.3·size.x clamped to the range 0.9 to 1.65. For example, size.x
            // = 4 gives 1.2, and size.x = 8 is capped at 1.65.
            GameObject plaque=CreatePart(group,PrimitiveType.Cube,"V5 Name Plaque",new Vector3(0,size.y*.455f,-size.z*.605f),new Vector3(Mathf.Clamp(size.x*.30f,.9f,1.65f),.42f,.10f),new Color(.18f,.075f,.025f));
            string pictorialFacade=type==RtsBuildingType.House?"house":type==RtsBuildingType.Barracks?"barracks":type==RtsBuildingType.Stronghold?"stronghold":type==RtsBuildingType.TownCenter?"town_center":type==RtsBuildingType.Cooperative?"cooperative":type==RtsBuildingType.AgriculturalExtensionCenter?"agricultural_extension":type==RtsBuildingType.WatchTower?"watch_tower":type==RtsBuildingType.Stable?"stable":type==RtsBuildingType.Market?"market":type==RtsBuildingType.Blacksmith?"blacksmith":type==RtsBuildingType.Granary?"granary":type==RtsBuildingType.LumberCamp?"lumber_camp":type==RtsBuildingType.MiningCamp?"mining_camp":type==RtsBuildingType.Temple?"academy":type==RtsBuildingType.SiegeWorkshop?"siege_workshop":type==RtsBuildingType.Wonder?"wonder":type==RtsBuildingType.RecruitmentHall?"recruitment_hall":type==RtsBuildingType.HouseholdOffice?"household_office":type==RtsBuildingType.Armory?"armory":"";
            // A facade image from Resources replaces the plaque's surface at 1×1 scale when both
            // the texture and a renderer exist. Otherwise the plaque keeps its plain dark color.
            if(!string.IsNullOrEmpty(pictorialFacade)){Texture2D tex=Resources.Load<Texture2D>("BuildingFacades/"+pictorialFacade);Renderer rr=plaque.GetComponent<Renderer>();if(tex!=null&&rr!=null){rr.material.mainTexture=tex;rr.material.mainTextureScale=Vector2.one;}}
            // Placed slightly in front of the plaque (-0.668 vs -0.605·size.z) and left unrotated,
            // since TextMesh already reads correctly when viewed from the front (-z side).
            GameObject ch=new GameObject("V5 Plaque Han Character");ch.transform.SetParent(group,false);ch.transform.localPosition=new Vector3(0,size.y*.455f,-size.z*.668f);ch.transform.localRotation=Quaternion.identity;
            // Adding a TextMesh also adds a MeshRenderer, which the next line looks up. The glyph
            // size comes from fontSize 56 scaled by characterSize 0.055.
            TextMesh tm=ch.AddComponent<TextMesh>();tm.text=han;tm.anchor=TextAnchor.MiddleCenter;tm.alignment=TextAlignment.Center;tm.fontSize=56;tm.characterSize=.055f;tm.color=new Color(.93f,.76f,.34f);
            // A sorting order of 3 raises this renderer's draw priority among sorted renderers.
            MeshRenderer mr=ch.GetComponent<MeshRenderer>();if(mr!=null)mr.sortingOrder=3;
        }

        /// <summary>
        /// Shu and Wu get their own cloth and wood colors. Every other faction shares the grey and
        /// dark-red pair and, below, the lacquer beam.
        /// </summary>
        private static void AddFactionArchitectureAccent(Transform group,Vector3 size,RtsFaction faction)
        {
            Color cloth;
            Color wood;
            if(faction==RtsFaction.Shu){cloth=new Color(.16f,.39f,.20f);wood=new Color(.61f,.44f,.18f);}
            else if(faction==RtsFaction.Wu){cloth=new Color(.12f,.34f,.38f);wood=new Color(.65f,.32f,.13f);}
            else{cloth=new Color(.30f,.32f,.35f);wood=new Color(.46f,.12f,.075f);}

            // None of the texture keywords appear in "Faction Frieze", so it keeps the cloth
            // color.
            CreatePart(group,PrimitiveType.Cube,"Faction Frieze",new Vector3(0,size.y*.43f,-size.z*.50f),new Vector3(size.x*.70f,.12f,.10f),cloth);
            // The left banner uses the cloth color and the right banner uses the wood color, both
            // at the front corners.
            CreateBanner(group,new Vector3(-size.x*.43f,size.y*.18f,-size.z*.43f),cloth);
            CreateBanner(group,new Vector3(size.x*.43f,size.y*.18f,-size.z*.43f),wood);

            if(faction==RtsFaction.Shu)
            {
                // The loop draws three thin stalks, stepped 0.10 in x and 0.12 in z, making a
                // short diagonal cluster near the right front corner.
                for(int i=-1;i<=1;i++)CreatePart(group,PrimitiveType.Cylinder,"Shu Bamboo",
                    new Vector3(size.x*.48f+i*.10f,-.02f,-size.z*.34f+i*.12f),new Vector3(.055f,size.y*.33f,.055f),new Color(.22f,.43f,.18f));
            }
            else if(faction==RtsFaction.Wu)
            {
                // "Rail" puts this part in the wood keyword group, so the wood texture takes over
                // its surface.
                CreatePart(group,PrimitiveType.Cube,"Wu Wave Rail",new Vector3(0,-.28f,-size.z*.57f),new Vector3(size.x*.58f,.12f,.12f),cloth);
                CreatePart(group,PrimitiveType.Cylinder,"Wu Lantern",new Vector3(size.x*.31f,.19f,-size.z*.58f),new Vector3(.18f,.22f,.18f),wood);
            }
            else
            {
                // This branch also covers factions other than Wei, Shu and Wu. The "Beam" in its
                // name sends it to the wood texture.
                CreatePart(group,PrimitiveType.Cube,"Wei Black Lacquer Beam",new Vector3(0,size.y*.24f,-size.z*.54f),new Vector3(size.x*.64f,.13f,.12f),cloth);
            }
        }
    }
}
