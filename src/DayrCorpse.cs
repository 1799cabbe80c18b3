/*
 * Spawn places a corpse at the source's ground-snapped position, copies the source's current bone
 * rotations and root offset, and poses it once. Each LateUpdate then advances time, re-samples the
 * death clip through Apply, starts sinking after StayTime, and destroys the object after StayTime
 * plus SinkTime. Apply indexes model.Bones with the BoneNames-sized arrays, so the model needs at
 * least that many bones.
 */
using UnityEngine;

namespace DAYR
{
    /// <summary>
    /// Leaves a body on the floor where the monster died. It blends from the
    /// monster's last pose into the death clip, then sinks away.
    /// </summary>
    internal class DayrCorpse : MonoBehaviour
    {
        const float StayTime = 5f, SinkTime = 2.5f;
        ModelInstance model;
        Quaternion[] start, sample;
        Vector3 startOffset;
        float time;

        public static void Spawn(DayrVisual source, Material[] materials)
        {
            if (source == null)
                return;
            Vector3 p = source.transform.position;
            // Only the yaw is kept, so the body stays level whatever the source's pitch or roll.
            Quaternion r = Quaternion.Euler(0, source.transform.eulerAngles.y, 0);
            RaycastHit h;
            // The ray starts 1.2 above the source and reaches 8 down, finding ground up to 6.8
            // below; on a miss the source's height is kept.
            if (Physics.Raycast(p + Vector3.up * 1.2f, Vector3.down,
                                out h, 8f, LayerMask.GetMask("Default"),
                                QueryTriggerInteraction.Ignore))
                p.y = h.point.y;
            GameObject o = new GameObject("DAYR Corpse");
            o.transform.SetPositionAndRotation(p, r);
            DayrCorpse c = o.AddComponent<DayrCorpse>();
            c.model = DayrAssets.Build(o.transform, materials, 0);
            c.start = new Quaternion[DayrAssets.BoneNames.Length];
            c.sample = new Quaternion[DayrAssets.BoneNames.Length];
            source.CopyPose(c.start, out c.startOffset);
            // At time 0 the blend is 0, so the first frame shows exactly the copied pose.
            c.Apply();
        }

        void LateUpdate()
        {
            time += Time.deltaTime;
            Apply();
            if (time > StayTime)
                transform.position += Vector3.down
                                    * (0.35f * Time.deltaTime);
            if (time > StayTime + SinkTime)
                Destroy(gameObject);
        }

        void Apply()
        {
            Vector3 drop;
            var clip = DayrAssets.Clip("death");
            clip.Sample(time, sample.Length, sample, out drop);
            // Blend from the pose the monster had when it died.
            float blend = Mathf.Clamp01(time / 0.15f);
            for (int i = 0; i < sample.Length; i++)
                model.Bones[i].localRotation =
                    Quaternion.Slerp(start[i], sample[i], blend);
            model.Bones[0].localPosition = DayrAssets.BoneRest[0]
                                         + Vector3.Lerp(startOffset, drop,
                                                        blend);
        }
    }
}
