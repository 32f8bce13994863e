/*
 * Adds collider-free decorative primitives around a resource node's visual, chosen by the node's
 * category. Decorate places one named detail child under the visual and seeds a generator from the
 * node position and category. It then hands that generator to two builder methods for the
 * category, which draw from it in turn, so the layout also depends on their call order. Every
 * builder makes its own materials through MakeMat and removes the collider each primitive is
 * created with. A category other than the listed ones leaves an empty detail child.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// V23 visual-only resource beauty. Called after a resource visual exists.
    /// No TerrainCollider, no selection Box/Sphere/CapsuleCollider, no ownership.
    /// </summary>
    public static class MtEnvironmentV23ResourceBeauty
    {
        /// <summary>
        /// The name marks a visual as already decorated and is the name the audit counts.
        /// </summary>
        private const string DetailRootName="MT ENV V23 RESOURCE DETAIL";

        public static void Decorate(ResourceNode node,GameObject visual,string category)
        {
            if(node==null||visual==null)return;
            // Returns early when the detail child exists, so repeated calls on one visual add
            // nothing.
            if(visual.transform.Find(DetailRootName)!=null)return;
            var detail=new GameObject(DetailRootName);detail.transform.SetParent(visual.transform,false);detail.transform.localPosition=Vector3.zero;
            // Seeding from position and category gives the same node the same layout each time it
            // is decorated during a run.
            var rng=new System.Random(StableHash(node.transform.position,category));
            if(category=="Gold"||category=="Silver"||category=="Iron"||category=="Tin")
            {
                AddOreFragments(detail.transform,category,rng);
                AddDustRing(detail.transform,category,rng);
            }
            else if(category=="Stone")
            {
                AddStoneDebris(detail.transform,rng);
                AddStoneSlabs(detail.transform,rng);
            }
            else if(category=="Tree")
            {
                AddGroundLeaves(detail.transform,rng);
                AddRoots(detail.transform,rng);
            }
            else if(category=="Food")
            {
                AddCropTufts(detail.transform,rng);
                AddGroundPatch(detail.transform,rng);
            }
        }

        private static void AddOreFragments(Transform parent,string category,System.Random rng)
        {
            // Tin takes the final branch of the chain.
            Color body=category=="Gold"?new Color(.95f,.72f,.20f):category=="Silver"?new Color(.83f,.88f,.92f):category=="Iron"?new Color(.34f,.36f,.39f):new Color(.68f,.73f,.75f);
            // Gold gets metallic 0.45 and the other ores 0.28.
            Material mat=MakeMat("MT V23 "+category+" Detail",body,category=="Gold"?.45f:.28f);
            int count=7;
            for(int i=0;i<count;i++)
            {
                // Even indices make spheres and odd ones cubes, giving 4 spheres and 3 cubes.
                var go=GameObject.CreatePrimitive(i%2==0?PrimitiveType.Sphere:PrimitiveType.Cube);go.name="V23 Ore Fragment";go.transform.SetParent(parent,false);
                // Fragments land 1.1 to 3.0 units from the center.
                float a=(float)(rng.NextDouble()*System.Math.PI*2),r=1.1f+(float)rng.NextDouble()*1.9f;
                go.transform.localPosition=new Vector3(Mathf.Cos(a)*r,.18f,Mathf.Sin(a)*r);
                go.transform.localRotation=Quaternion.Euler((float)rng.NextDouble()*35,(float)rng.NextDouble()*180,(float)rng.NextDouble()*35);
                // A scale s of 0.2 to 0.5 is stretched to 1.5 s tall and 0.8 s wide, so s = 0.4
                // gives 0.32 by 0.6 by 0.32.
                float s=.20f+(float)rng.NextDouble()*.30f;go.transform.localScale=new Vector3(s*.8f,s*1.5f,s*.8f);
                // Primitives come with a collider; destroying it keeps the decoration out of
                // physics and selection.
                var col=go.GetComponent<Collider>();if(col!=null)Object.Destroy(col);
                var r2=go.GetComponent<Renderer>();r2.sharedMaterial=mat;r2.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }

        private static void AddDustRing(Transform parent,string category,System.Random rng)
        {
            // Gold gets a warmer ground tint, and every other ore shares the grey.
            Color color=category=="Gold"?new Color(.30f,.22f,.08f):new Color(.22f,.22f,.21f);
            Material mat=MakeMat("MT V23 Ore Ground",color,0);
            for(int i=0;i<5;i++)
            {
                var go=GameObject.CreatePrimitive(PrimitiveType.Cylinder);go.name="V23 Ore Ground Chip";go.transform.SetParent(parent,false);
                // Chips sit 1.4 to 3.1 units out, just above the ground at 0.03.
                float a=(float)(rng.NextDouble()*System.Math.PI*2),r=1.4f+(float)rng.NextDouble()*1.7f;go.transform.localPosition=new Vector3(Mathf.Cos(a)*r,.03f,Mathf.Sin(a)*r);
                // The 0.03 height scale flattens each chip, and the depth is 70% of its width.
                float s=.30f+(float)rng.NextDouble()*.5f;go.transform.localScale=new Vector3(s,.03f,s*.7f);
                var col=go.GetComponent<Collider>();if(col!=null)Object.Destroy(col);go.GetComponent<Renderer>().sharedMaterial=mat;
            }
        }

        private static void AddStoneDebris(Transform parent,System.Random rng)
        {
            Material mat=MakeMat("MT V23 Quarry Debris",new Color(.36f,.37f,.35f),0);
            for(int i=0;i<10;i++)
            {
                var go=GameObject.CreatePrimitive(PrimitiveType.Cube);go.name="V23 Quarry Debris";go.transform.SetParent(parent,false);
                // Debris spreads wider than the ore chips, 1.6 to 4.2 units out.
                float a=(float)(rng.NextDouble()*System.Math.PI*2),r=1.6f+(float)rng.NextDouble()*2.6f;go.transform.localPosition=new Vector3(Mathf.Cos(a)*r,.12f,Mathf.Sin(a)*r);
                go.transform.localRotation=Quaternion.Euler((float)rng.NextDouble()*25,(float)rng.NextDouble()*180,(float)rng.NextDouble()*25);
                float s=.25f+(float)rng.NextDouble()*.55f;go.transform.localScale=new Vector3(s*1.4f,s*.65f,s);
                var col=go.GetComponent<Collider>();if(col!=null)Object.Destroy(col);go.GetComponent<Renderer>().sharedMaterial=mat;
            }
        }

        private static void AddStoneSlabs(Transform parent,System.Random rng)
        {
            Material mat=MakeMat("MT V23 Quarry Slab",new Color(.48f,.47f,.43f),.02f);
            for(int i=0;i<3;i++)
            {
                var go=GameObject.CreatePrimitive(PrimitiveType.Cube);go.name="V23 Quarry Slab";go.transform.SetParent(parent,false);
                // The three slabs form a row at x of -1.3, 0 and 1.3, each 2 to 3 units forward,
                // with up to 25 degrees of yaw.
                go.transform.localPosition=new Vector3(-1.3f+i*1.3f,.18f,2.0f+(float)rng.NextDouble());go.transform.localRotation=Quaternion.Euler(0,(float)rng.NextDouble()*25,0);
                go.transform.localScale=new Vector3(1.2f,.18f,.65f);var col=go.GetComponent<Collider>();if(col!=null)Object.Destroy(col);go.GetComponent<Renderer>().sharedMaterial=mat;
            }
        }

        private static void AddGroundLeaves(Transform parent,System.Random rng)
        {
            Material mat=MakeMat("MT V23 Forest Floor",new Color(.22f,.31f,.09f),0);
            for(int i=0;i<8;i++)
            {
                var go=GameObject.CreatePrimitive(PrimitiveType.Quad);go.name="V23 Forest Leaf";go.transform.SetParent(parent,false);
                float a=(float)(rng.NextDouble()*System.Math.PI*2),r=.7f+(float)rng.NextDouble()*2.2f;go.transform.localPosition=new Vector3(Mathf.Cos(a)*r,.025f,Mathf.Sin(a)*r);
                // The 90-degree x rotation lays each quad flat with its visible face up.
                go.transform.localRotation=Quaternion.Euler(90,(float)rng.NextDouble()*180,0);float s=.25f+(float)rng.NextDouble()*.35f;go.transform.localScale=new Vector3(s,s,1);
                var col=go.GetComponent<Collider>();if(col!=null)Object.Destroy(col);go.GetComponent<Renderer>().sharedMaterial=mat;
            }
        }

        private static void AddRoots(Transform parent,System.Random rng)
        {
            Material mat=MakeMat("MT V23 Tree Roots",new Color(.25f,.15f,.08f),0);
            for(int i=0;i<4;i++)
            {
                var go=GameObject.CreatePrimitive(PrimitiveType.Cylinder);go.name="V23 Tree Root";go.transform.SetParent(parent,false);
                // Roots start a quarter turn apart, each jittered by up to 0.3 radians, 0.7 units
                // from the center.
                float a=i*Mathf.PI*.5f+(float)rng.NextDouble()*.3f;go.transform.localPosition=new Vector3(Mathf.Cos(a)*.7f,.08f,Mathf.Sin(a)*.7f);
                // The 75-degree tilt leans each cylinder nearly flat, and the yaw taken from its
                // bearing gives each root a different heading.
                go.transform.localRotation=Quaternion.Euler(75,-a*Mathf.Rad2Deg,0);go.transform.localScale=new Vector3(.12f,.75f,.12f);
                var col=go.GetComponent<Collider>();if(col!=null)Object.Destroy(col);go.GetComponent<Renderer>().sharedMaterial=mat;
            }
        }

        private static void AddCropTufts(Transform parent,System.Random rng)
        {
            Material mat=MakeMat("MT V23 Crop",new Color(.54f,.67f,.16f),0);
            for(int i=0;i<12;i++)
            {
                var go=GameObject.CreatePrimitive(PrimitiveType.Cylinder);go.name="V23 Crop Tuft";go.transform.SetParent(parent,false);
                // Tufts scatter 0.4 to 2.5 units out.
                float a=(float)(rng.NextDouble()*System.Math.PI*2),r=.4f+(float)rng.NextDouble()*2.1f;go.transform.localPosition=new Vector3(Mathf.Cos(a)*r,.28f,Mathf.Sin(a)*r);
                // Unity's cylinder primitive is 2 units tall, so a y scale of 0.28 makes it 0.56
                // tall, and centering it at 0.28 puts its base on the ground.
                go.transform.localScale=new Vector3(.07f,.28f,.07f);var col=go.GetComponent<Collider>();if(col!=null)Object.Destroy(col);go.GetComponent<Renderer>().sharedMaterial=mat;
            }
        }

        private static void AddGroundPatch(Transform parent,System.Random rng)
        {
            // A single soil disc under the crops; it takes no random draws.
            Material mat=MakeMat("MT V23 Farm Soil",new Color(.28f,.19f,.10f),0);var go=GameObject.CreatePrimitive(PrimitiveType.Cylinder);go.name="V23 Farm Ground Patch";go.transform.SetParent(parent,false);
            // Scaled from the unit cylinder, the disc is 2 units wide and 0.03 thick, centered
            // 0.01 up.
            go.transform.localPosition=new Vector3(0,.01f,0);go.transform.localScale=new Vector3(2.0f,.015f,2.0f);var col=go.GetComponent<Collider>();if(col!=null)Object.Destroy(col);go.GetComponent<Renderer>().sharedMaterial=mat;
        }

        private static Material MakeMat(string name,Color c,float metallic)
        {
            // Each call builds a new material, so every decorated node gets its own instances.
            Shader sh=Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard")??Shader.Find("Diffuse");
            // Properties are set only when the chosen shader has them.
            var m=new Material(sh){name=name,color=c};if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",metallic);if(m.HasProperty("_Smoothness"))m.SetFloat("_Smoothness",.22f);return m;
        }

        private static int StableHash(Vector3 p,string category)
        {
            // Coordinates are rounded to tenths, so 12.34 becomes 123; unchecked lets the
            // multiplies wrap, and the mask clears the sign bit to keep the seed non-negative.
            // Only x and z count, so height does not change the layout.
            unchecked{int h=17;h=h*31+Mathf.RoundToInt(p.x*10);h=h*31+Mathf.RoundToInt(p.z*10);h=h*31+(category==null?0:category.GetHashCode());return h&0x7fffffff;}
        }
    }
}
