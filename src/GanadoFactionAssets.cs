namespace RE4Ganados;

using System;
using UnityEngine;

/// <summary>Zealot and soldier characters, built on their body's rig as Assets.Ganado builds a villager.</summary>
public static class GanadoFactionAssets
{
    public static GameObject Character(float height,int appearance)
    {
        var body=GanadoFactionRules.Body(appearance);var prefix=GanadoFactionRules.Prefix(GanadoFactionRules.StyleFaction(appearance));var root=Assets.Model(body);
        foreach(var p in new[]{body+"_head",body+"_stump","ganado_right_hand","ganado_right_hand_grip","ganado_right_hand_point","ganado_right_hand_rocket","ganado_left_hand","ganado_left_hand_point","ganado_left_hand_grip","ganado_left_hand_scythe",prefix+"_helmet"})
        {
            var part=Assets.SharedPart(root,p);
            // FactionEquipment finds the helmet by this name and shows it for the helmet bit.
            if(p==prefix+"_helmet")part.name="Faction helmet";
            // Only the head and the open hands start shown; HandPose and FactionEquipment enable
            // the rest.
            if(!p.EndsWith("_head",StringComparison.Ordinal)&&!p.EndsWith("_hand",StringComparison.Ordinal))part.SetActive(false);
        }
        // Zealots wear a hood while bareheaded.
        if(prefix=="zealot")Assets.SharedPart(root,"zealot_hood").name="Faction hood";
        // Active renderers only, so the hidden parts do not widen the bounds; the lowest vertex
        // rests on the floor.
        var bounds=root.GetComponentsInChildren<SkinnedMeshRenderer>();var b=bounds[0].sharedMesh.bounds;
        foreach(var r in bounds)b.Encapsulate(r.sharedMesh.bounds);
        var scale=height/b.size.y;
        root.transform.localScale=Vector3.one*scale;root.transform.localPosition=Vector3.up*(-b.min.y*scale);root.transform.localRotation=Quaternion.Euler(0f,180f,0f);return root;
    }
}
