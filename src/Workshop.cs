/*
 * Scales the statue build pieces made by a separately loaded statue plugin, and lets the player
 * pick one of four sizes while placing them. Awake hooks that plugin's piece builder, so each
 * built statue is rescaled to a configured height and recorded in Prefabs. The placement-preview
 * patch reads Prefabs and the per-key Selection to resize the ghost and fill HudText, which OnGUI
 * draws. On placement, PlacePatch holds the chosen scale and costs in the thread-static Scope only
 * while PlacePiece runs, and the network-view Awake postfix writes them to the new object's synced
 * data.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace CalroLor
{
    [BepInPlugin("digi.draravo.statueworkshop", "CalroLor", "0.3.11")]
    [BepInDependency("digi.draravo.statues", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Workshop : BaseUnityPlugin
    {
        internal static Workshop Instance;
        internal static ConfigEntry<KeyCode> CycleKey;
        internal static ConfigEntry<float> OdinHeight;
        internal static ConfigEntry<float> OtherRatio;
        internal static ConfigEntry<float> Lod1At;
        internal static ConfigEntry<float> Lod2At;
        internal static ConfigEntry<float> CullAt;
        internal static ConfigEntry<bool> UseLods;
        /// <summary>
        /// Keyed by canonical prefab name; filled by BuiltStatue and read by every placement patch,
        /// so a statue that was never built through the hook gets no resizing.
        /// </summary>
        internal static readonly Dictionary<string,StatueInfo> Prefabs=new Dictionary<string,StatueInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a selection key to an index into Labels and Multipliers. Modules of one family
        /// share the key "family:"+family, so they also share one size.
        /// </summary>
        internal static readonly Dictionary<string,int> Selection=new Dictionary<string,int>(StringComparer.Ordinal);
        internal static string HudText;internal static readonly string[] Labels={"Small","Standard","Large","Monument"};
        /// <summary>
        /// Index-aligned with Labels: index 1 is Standard and leaves the standard scale unchanged.
        /// </summary>
        internal static readonly float[] Multipliers={0.4f,1.0f,1.5f,2.0f};
        Harmony patches;
        internal static readonly FieldInfo GhostField=AccessTools.Field(typeof(Player),"m_placementGhost");
        /// <summary>
        /// Non-null only while PlacePatch wraps a PlacePiece call; NetScalePatch reads it to tell
        /// the object being placed from every other statue that wakes up.
        /// </summary>
        [ThreadStatic]internal static Placement Scope;
        internal void LogInfo(string message){Logger.LogInfo(message);}
        void Awake()
        {
            Instance=this;
            CycleKey=Config.Bind("Placement","CycleSizeKey",KeyCode.F6,"Cycle statue size while placing it. One hammer entry per statue.");
            // The configuration entries are bound before any patch is installed, because the
            // patches read them.
            OdinHeight=Config.Bind("Collection","OdinStandardHeight",10.0f,new ConfigDescription("Odin's Standard figure height in metres, excluding its own base.",new AcceptableValueRange<float>(2f,30f)));
            OtherRatio=Config.Bind("Collection","OtherStatueHeightRatio",0.82f,new ConfigDescription("Other statues' height relative to Odin at the same size setting.",new AcceptableValueRange<float>(.5f,.99f)));
            Lod1At=Config.Bind("Detail","Lod1ScreenHeight",0.1f,new ConfigDescription("Whole statue's share of screen height below which parts switch to the first distance model (all parts of one statue switch together). Restart to apply.",new AcceptableValueRange<float>(.01f,.9f)));
            Lod2At=Config.Bind("Detail","Lod2ScreenHeight",0.04f,new ConfigDescription("Share of screen height below which parts switch to the coarse distance model. Restart to apply.",new AcceptableValueRange<float>(.005f,.5f)));
            CullAt=Config.Bind("Detail","HideBelowScreenHeight",0.006f,new ConfigDescription("Share of screen height below which the statue is not drawn. Restart to apply.",new AcceptableValueRange<float>(0f,0.1f)));
            UseLods=Config.Bind("Detail","UseDistanceModels",true,"Swap to lighter models at a distance. Turn off if statue parts do not show; full detail is then always drawn. Restart to apply.");
            patches=new Harmony("digi.draravo.statueworkshop");
            Type carve=AccessTools.TypeByName("DraravoStatues.Carve");MethodInfo make=carve==null?null:AccessTools.Method(carve,"MakePiece");
            // Returning here, or at the OBJ check below, installs no patch at all, so statues keep
            // their native size.
            if(make==null){Logger.LogError("Compatible DraravoStatues MakePiece method not found; workshop disabled.");return;}
            Type objModel=AccessTools.TypeByName("DraravoStatues.ObjModel");MethodInfo parse=objModel==null?null:AccessTools.Method(objModel,"Parse",new[]{typeof(string[]),typeof(string)});
            if(parse==null){Logger.LogError("Compatible OBJ import method not found; workshop disabled.");return;}
            patches.Patch(parse,prefix:new HarmonyMethod(typeof(WorkshopObjImport),"Prefix"));
            patches.Patch(make,postfix:new HarmonyMethod(typeof(Workshop),nameof(BuiltStatue)));
            // PatchAll installs the attribute-based patch classes below, after the two manual
            // patches.
            patches.PatchAll(typeof(Workshop).Assembly);CollectionRegistration.Register();Logger.LogInfo("Statue Workshop 0.3.11 ready: F6 cycles sizes; Odin is tallest at matching sizes. Fresh-server configuration.");
        }
        /// <summary>
        /// Unpatching by this instance's id removes only the patches this plugin installed.
        /// </summary>
        void OnDestroy(){if(patches!=null)patches.UnpatchAll(patches.Id);}
        void OnGUI()
        {
            if(string.IsNullOrEmpty(HudText))return;
            // The HUD is drawn only while a placement ghost is active, so text left over from an
            // earlier frame does not show.
            GameObject ghost=Player.m_localPlayer==null||GhostField==null?null:GhostField.GetValue(Player.m_localPlayer) as GameObject;
            if(ghost==null||!ghost.activeInHierarchy)return;
            // A 400 by 30 pixel box, centred horizontally at 73% of the screen height.
            GUI.Box(new Rect(Screen.width*.5f-200f,Screen.height*.73f,400f,30f),HudText);
        }
        /// <summary>
        /// Removes "(Clone)" anywhere in the name and trims, so instances and prefabs map to the
        /// same key; null becomes "".
        /// </summary>
        internal static string Canonical(string n){return (n??"").Replace("(Clone)","").Trim();}
        internal static bool IsStatue(GameObject go){return go!=null&&Canonical(go.name).StartsWith("DraravoStatue_",StringComparison.Ordinal);}
        /// <summary>
        /// With no stored choice the index is 1, which is Standard.
        /// </summary>
        internal static int Selected(string key){int s;return Selection.TryGetValue(key,out s)?s:1;}
        /// <summary>
        /// Reads the other plugin's static Height entry by reflection, falling back to 10 if it is
        /// missing, and multiplies by tweak. Example: Height 10 and tweak 1.2 give 12. The 0.01
        /// floor keeps a zero tweak from yielding a zero divisor in BuiltStatue.
        /// </summary>
        internal static float NativeHeight(float tweak)
        {
            Type plugin=AccessTools.TypeByName("DraravoStatues.Plugin");FieldInfo f=plugin==null?null:AccessTools.Field(plugin,"Height");var height=f==null?null:f.GetValue(null) as ConfigEntry<float>;return Mathf.Max(.01f,(height==null?10f:height.Value)*tweak);
        }
        /// <summary>
        /// Postfix on the builder; key, creature and tweak bind by name to its arguments. Any
        /// exception is logged here rather than passed back to the builder's caller.
        /// </summary>
        static void BuiltStatue(GameObject __result,string key,string creature,float tweak)
        {
            if(__result==null)return;try{
            float native=NativeHeight(tweak);
            AssetSpec spec=AssetFinish.ReadSpec(creature);bool changedIcon=AssetFinish.Apply(__result,creature);
            bool module=ModularPieces.IsModule(spec);
            bool odin=(module?spec.family:key).IndexOf("odin",StringComparison.OrdinalIgnoreCase)>=0;
            // Worked example with the defaults: Odin target 10 m, others 10*0.82 = 8.2 m. With a
            // native height of 10 and tweak 1, a non-Odin scale is multiplied by 0.82. Modules
            // also multiply by figureHeight/assemblyHeight, so the whole assembly and not the
            // single module meets the target.
            float target=OdinHeight.Value*(odin?1f:OtherRatio.Value);float moduleScale=(module?spec.figureHeight/spec.assemblyHeight:1f);__result.transform.localScale*=target/native*moduleScale;ModularPieces.Configure(__result,spec);ZNetView net=__result.GetComponent<ZNetView>();if(net!=null)net.m_syncInitialScale=true;
            // StandardScale is taken after rescaling, so size multipliers apply to the target
            // height. A cost of -1 marks a non-module, whose costs are never written on placement.
            Prefabs[Canonical(__result.name)]=new StatueInfo{Name=Canonical(__result.name),StandardScale=__result.transform.localScale,StandardHeight=target,SelectionKey=module?"family:"+spec.family:Canonical(__result.name),IsModule=module,StoneCost=module?spec.stoneCost:-1,WoodCost=module?spec.woodCost:-1};
            if(changedIcon)RefreshIcon(__result,key);
            }catch(Exception e){Instance.Logger.LogError("Statue asset setup failed for "+key+": "+e);}
        }
        static void RefreshIcon(GameObject piece,string key)
        {
            Type icon=AccessTools.TypeByName("DraravoStatues.Icon");MethodInfo render=icon==null?null:AccessTools.Method(icon,"Render",new[]{typeof(GameObject),typeof(string)});
            if(render==null)return;LODGroup lod=piece.GetComponentInChildren<LODGroup>();
            // LOD 0 is forced so the icon shows the full-detail model; the finally block sets -1
            // to restore automatic switching even when rendering throws.
            try{if(lod!=null)lod.ForceLOD(0);Sprite sprite=render.Invoke(null,new object[]{piece,key}) as Sprite;Piece pieceComponent=piece.GetComponent<Piece>();if(sprite!=null&&pieceComponent!=null)pieceComponent.m_icon=sprite;}
            catch(Exception e){Instance.Logger.LogWarning("Statue icon refresh failed: "+e.Message);}finally{if(lod!=null)lod.ForceLOD(-1);}
        }
        internal sealed class StatueInfo{internal string Name;internal Vector3 StandardScale;internal float StandardHeight;internal string SelectionKey;internal bool IsModule;internal int StoneCost;internal int WoodCost;}
        /// <summary>
        /// The size and costs captured at placement time; -1 means the cost is not written.
        /// </summary>
        internal sealed class Placement{internal string Name;internal Vector3 Scale;internal float Multiplier;internal int PaidStone=-1;internal int PaidWood=-1;}
        [HarmonyPatch(typeof(Player),"UpdatePlacement")]static class PreviewPatch
        {
            static void Prefix(Player __instance,bool takeInput)
            {
                // HudText is cleared first, so it is empty unless a known statue ghost fills it
                // again this frame.
                if(__instance!=Player.m_localPlayer)return;HudText=null;GameObject ghost=GhostField==null?null:GhostField.GetValue(__instance) as GameObject;
                if(ghost==null||!ghost.activeInHierarchy||!IsStatue(ghost))return;
                string name=Canonical(ghost.name);StatueInfo info;if(!Prefabs.TryGetValue(name,out info))return;int size=Selected(info.SelectionKey);
                // The index wraps: from Monument (3), (3+1)%4 = 0 gives Small.
                if(takeInput&&Input.GetKeyDown(CycleKey.Value)){size=(size+1)%Multipliers.Length;Selection[info.SelectionKey]=size;}
                // Example: standard height 10 at Large gives "Large  |  15 m assembly  |  F6:
                // change size".
                ghost.transform.localScale=info.StandardScale*Multipliers[size];HudText=Labels[size]+"  |  "+(info.StandardHeight*Multipliers[size]).ToString("0.#")+" m assembly  |  "+CycleKey.Value+": change size";
            }
            /// <summary>
            /// Reapplies the selected scale after UpdatePlacement, so the ghost leaves the method
            /// at the chosen size whatever the method set.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if(__instance!=Player.m_localPlayer)return;
                GameObject ghost=GhostField==null?null:GhostField.GetValue(__instance) as GameObject;if(ghost==null||!ghost.activeInHierarchy||!IsStatue(ghost)){HudText=null;return;}
                StatueInfo info;string name=Canonical(ghost.name);if(Prefabs.TryGetValue(name,out info))ghost.transform.localScale=info.StandardScale*Multipliers[Selected(info.SelectionKey)];
            }
        }
        [HarmonyPatch(typeof(Player),"PlacePiece")]static class PlacePatch
        {
            static void Prefix(Player __instance,Piece piece,out Placement __state)
            {
                // The previous Scope is saved, and Finalizer restores it even if PlacePiece
                // throws, so Scope never outlives the call and nested calls get the outer value
                // back.
                __state=Scope;Scope=null;
                if(__instance!=Player.m_localPlayer||piece==null||!IsStatue(piece.gameObject))return;
                string name=Canonical(piece.gameObject.name);StatueInfo info;
                // With the no-cost cheat on, the recorded paid amounts are 0 instead of the
                // module's costs.
                if(Prefabs.TryGetValue(name,out info))Scope=new Placement{Name=name,Scale=info.StandardScale*Multipliers[Selected(info.SelectionKey)],Multiplier=Multipliers[Selected(info.SelectionKey)],PaidStone=info.IsModule?(__instance.NoCostCheat()?0:info.StoneCost):-1,PaidWood=info.IsModule?(__instance.NoCostCheat()?0:info.WoodCost):-1};
            }
            static Exception Finalizer(Exception __exception,Placement __state){Scope=__state;return __exception;}
        }
        [HarmonyPatch(typeof(ZNetView),"Awake")]static class NetScalePatch
        {
            /// <summary>
            /// Every statue's view syncs its initial scale, so sizes set on one client reach the
            /// others.
            /// </summary>
            static void Prefix(ZNetView __instance){if(IsStatue(__instance.gameObject))__instance.m_syncInitialScale=true;}
            static void Postfix(ZNetView __instance)
            {
                // Only the object being placed, matched by name against Scope, receives the chosen
                // size.
                if(Scope==null||!IsStatue(__instance.gameObject)||Canonical(__instance.gameObject.name)!=Scope.Name)return;
                // Only the owner with a ZDO writes, so remote copies keep the synced values.
                if(__instance.GetZDO()==null||!__instance.IsOwner())return;
                // The multiplier is stored beside the scale, so the chosen size can be read back
                // from the object's data.
                __instance.m_syncInitialScale=true;__instance.SetLocalScale(Scope.Scale);__instance.GetZDO().Set("draravo_statue_size",Scope.Multiplier);
                if(Scope.PaidStone>=0)__instance.GetZDO().Set("draravo_statue_stone_paid",Scope.PaidStone);
                if(Scope.PaidWood>=0)__instance.GetZDO().Set("draravo_statue_wood_paid",Scope.PaidWood);
            }
        }
    }
    [Serializable]
    public sealed class AssetSpec
    {
        /// <summary>
        /// family sets the shared selection key and the Odin test for modules; stoneCost and
        /// woodCost become the recorded paid amounts.
        /// </summary>
        public string family;public string pieceKind;public float assemblyHeight;public int stoneCost;public SnapAnchor[] snaps;
        public int woodCost;
        public bool ownBase;public float baseHeight;
        /// <summary>
        /// figureHeight divided by assemblyHeight scales one module, so the whole assembly meets
        /// the target height.
        /// </summary>
        public float figureHeight;
        public string albedo, normal, metallicGloss, lod1, lod2, lod1Normal, lod2Normal, lod1Albedo, lod2Albedo, collision;
        public float smoothness = 0.04f, normalStrength = 0.3f, tintR = 1f, tintG = 1f, tintB = 1f;
    }
}
