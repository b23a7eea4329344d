/*
 * Mirrors a skeleton's pose left to right. The constructor reads the Bones and Ids fields from a
 * rig object by reflection and stores, for each bone, the index of its paired id, such as 5 with
 * 11 or 18 with 22; unpaired ids map to themselves. Apply first snapshots every local transform,
 * so swapping a pair never reads a value already overwritten.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RE4Ganados;

internal sealed class ArmaduraMirrorPose
{
    private readonly Transform[] bones;
    private readonly int[] indices;
    private readonly Vector3[] positions;
    private readonly Vector3[] scales;
    private readonly Quaternion[] rotations;

    private static int Other(int id) => id switch
    {
        5 => 11,
        11 => 5,
        26 => 27,
        27 => 26,
        6 => 12,
        7 => 13,
        8 => 14,
        9 => 15,
        10 => 16,
        12 => 6,
        13 => 7,
        14 => 8,
        15 => 9,
        16 => 10,
        18 => 22,
        19 => 23,
        20 => 24,
        21 => 25,
        22 => 18,
        23 => 19,
        24 => 20,
        25 => 21,
        _ => id
    };

    internal ArmaduraMirrorPose(object rig)
    {
        var type = rig.GetType();
        bones = (Transform[])type.GetField("Bones").GetValue(rig);
        var ids = (int[])type.GetField("Ids").GetValue(rig);
        // A counterpart id missing from Ids yields -1, and Apply leaves that bone unchanged.
        indices = ids.Select(id => Array.IndexOf(ids, Other(id))).ToArray();
        positions = new Vector3[bones.Length];
        rotations = new Quaternion[bones.Length];
        scales = new Vector3[bones.Length];
    }

    internal void Apply()
    {
        for (var i = 0; i < bones.Length; i++)
        {
            positions[i] = bones[i].localPosition;
            rotations[i] = bones[i].localRotation;
            scales[i] = bones[i].localScale;
        }
        for (var i = 0; i < bones.Length; i++)
        {
            var source = indices[i];
            if (source < 0) continue;
            var p = positions[source];
            var q = rotations[source];
            bones[i].localPosition = new Vector3(-p.x, p.y, p.z);
            // Reflecting across the YZ plane negates the x position and the y and z rotation
            // components.
            bones[i].localRotation = new Quaternion(q.x, -q.y, -q.z, q.w);
            bones[i].localScale = scales[source];
        }
    }
}
