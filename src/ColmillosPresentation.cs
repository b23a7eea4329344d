/*
 * Drives the visible side of one Colmillos each frame. Present picks an animation role from
 * ColmillosRules and samples the body motion. It then layers root-height offsets, back-plate
 * spread, parasite and whip attachments, and sounds on top. Preload fills a shared clip table
 * once, and each instance owns two audio sources plus five parasite and three whip models, all
 * created hidden in the constructor. Sound timing is incremental: the age, frame, state, start and
 * position kept from the previous Present call bound a window, and only events inside that window
 * play, so Present is expected every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RE4Ganados
{
    public sealed class ColmillosPresentation
    {
        /// <summary>
        /// Shared by every instance and filled by Preload. Keys are file names with the
        /// ten-character "colmillos_" prefix removed, so colmillos_leap.wav is stored as "leap".
        /// Sound skips any name without a clip.
        /// </summary>
        static readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();
        readonly GameObject body;
        readonly Re4Rig rig;
        readonly OriginalMotion motion;
        readonly AudioSource source, loop;
        /// <summary>
        /// Parasite models with their own motion players, parented to bones 35 to 39 and shown only
        /// while armed.
        /// </summary>
        readonly (GameObject Object, OriginalMotion Motion)[] back = new (GameObject, OriginalMotion)[5];
        /// <summary>
        /// Whip models on bones 35 to 37, shown only during the lash and the lash hold.
        /// </summary>
        readonly (GameObject Object, OriginalMotion Motion)[] lash = new (GameObject, OriginalMotion)[3];
        /// <summary>
        /// Time when the parasite breath sound is next due; while armed it repeats once per second.
        /// </summary>
        double breathAt;
        Vector3 lastPosition;
        /// <summary>
        /// Motion frame at the previous moving update. It is -1 after any update without locomotion
        /// movement, so the next window starts before frame 0.
        /// </summary>
        float oldFrame = -1f;
        /// <summary>
        /// Age from the previous call; the sequence-sound window runs from just after it up to the
        /// current age.
        /// </summary>
        double lastAge;
        GanadoState previous;
        /// <summary>
        /// Bit flags for one-shot sounds already played in the current state: 2 for the lash tail
        /// and 4 for the dissolve. They are cleared on every state or start change.
        /// </summary>
        int events;
        double lastStart = -1;
        /// <summary>
        /// Current back-plate spread in degrees, eased toward 50 when armed and toward 0 otherwise.
        /// </summary>
        float plate;
        /// <summary>
        /// Time the parasites first appeared, or -1 before the first armed call; their idle loop is
        /// timed from here.
        /// </summary>
        double parasiteAt = -1;
        /// <summary>
        /// Must run before sounds are wanted, because Sound only finds clips loaded here. Each
        /// model is requested once and the returned object is destroyed at once, so none stays in
        /// the scene.
        /// </summary>
        public static void Preload()
        {
            foreach (var file in Directory.GetFiles(Path.Combine(Plugin.AssetPath, "audio"), "colmillos_*.wav"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                sounds[name.Substring(10)] = GanadoAudio.Clip(name);
            }
            foreach (var bundle in new[] { "colmillos", "colmillos_parasite", "colmillos_lash" })
                UnityEngine.Object.Destroy(Assets.Model(bundle));
        }
        public ColmillosPresentation(GameObject body, OriginalMotion motion, ulong id)
        {
            this.body = body;
            rig = body.GetComponent<Re4Rig>();
            this.motion = motion;
            source = body.AddComponent<AudioSource>();
            source.spatialBlend = 1; source.minDistance = 2; source.maxDistance = 35; source.playOnAwake = false;
            loop = body.AddComponent<AudioSource>();
            // A separate looping source lets the bite loop be stopped without cutting one-shots on
            // the other source.
            loop.spatialBlend = 1; loop.minDistance = 2; loop.maxDistance = 30; loop.playOnAwake = false; loop.loop = true;
            for (var i = 0; i < 5; i++)
            {
                var eye = Assets.Model("colmillos_parasite");
                eye.transform.SetParent(rig.Bone(35 + i), false);
                // The first and last eyes are smaller, 1.3 against 1.5.
                eye.transform.localScale = Vector3.one * (i == 0 || i == 4 ? 1.3f : 1.5f);
                // Yaw varies by instance id and slot so neighbouring eyes differ; for example, id
                // 2 and slot 1 give (34 + 73) % 360 = 107 degrees.
                eye.transform.localRotation = Quaternion.Euler(0, (id * 17 + (uint)(i * 73)) % 360, 0);
                eye.SetActive(false);
                back[i] = (eye, new OriginalMotion(eye.GetComponent<Re4Rig>()));
            }
            for (var i = 0; i < 3; i++)
            {
                var whip = Assets.Model("colmillos_lash");
                whip.transform.SetParent(rig.Bone(35 + i), false);
                whip.SetActive(false);
                lash[i] = (whip, new OriginalMotion(whip.GetComponent<Re4Rig>()));
            }
        }
        void Sound(string name) { if (sounds.TryGetValue(name, out var clip)) source.PlayOneShot(clip, Plugin.Instance.AudioVolume); }
        void SequenceSound(byte value)
        {
            // Values 3, 5, 6, 9 and 10 are the foot markers handled as surface footsteps in
            // Present's locomotion branch, so they are not played here. Values 0, 1 and 2 are
            // skipped as well.
            switch (value) { case 0: case 1: case 2: case 3: case 5: case 6: case 9: case 10: return; }
            int index = value - 1;
            // Value 13 maps to "flinch" and 17 to "land". Any other value maps to a two-digit hex
            // key, so value 12 gives index 11 and key "seq_0b".
            Sound(index == 12 ? "flinch" : index == 16 ? "land" : "seq_" + index.ToString("x2"));
        }
        public void Present(GanadoState state, double age, int variant, double start, bool armed, float poseFrame = -1)
        {
            var action = ColmillosRules.Role(state, variant);
            // Some variants play the mirrored form of the shared clip: odd dodge and flinch
            // variants, turn variant 3, and blown or dead variant 5.
            var mirrored = (state == GanadoState.DogDodge && variant % 2 != 0) || (state == GanadoState.DogTurn && variant == 3) ||
                (state == GanadoState.DogFlinch && variant % 2 != 0) ||
                ((state == GanadoState.DogBlown || state == GanadoState.DogDead) && variant == 5);
            if (ColmillosRules.Locomotion(state)) motion.Play(state, age, variant, start);
            else motion.SampleAction(action, age, ColmillosRules.Loop(state), start, 0.1f, poseFrame, mirrored);
            // Reset on every call so the height and sinking offsets below are recomputed from zero
            // instead of accumulating.
            body.transform.localPosition = Vector3.zero;
            var hips = MotionBank.Clips[action].Tracks.FirstOrDefault(t => t.Kind == AnimKind.Root);
            // Pounce, blown, dead and get-up lift the body by the root track's height relative to
            // frame 0. A rise of 200 units becomes 200 * 0.001 * Scale, about 0.27. This is
            // skipped when a pose frame is given.
            if (poseFrame < 0 && hips != null &&
                (state == GanadoState.DogPounce || state == GanadoState.DogBlown || state == GanadoState.DogDead ||
                 state == GanadoState.DogGetUp))
            {
                var frame = MotionBank.Frame(action, age, false);
                body.transform.localPosition = Vector3.up *
                    (hips.Axes[1].At(frame) - hips.Axes[1].At(0)) * 0.001f * ColmillosRules.Scale;
            }
            // The first armed call starts the parasite clock and makes the breath sound due at
            // once.
            if (armed && parasiteAt < 0) { parasiteAt = Plugin.Now; breathAt = Plugin.Now; }
            if (armed && state != GanadoState.DogDead && Plugin.Now >= breathAt)
            {
                breathAt = Plugin.Now + 1;
                Sound("parasite");
            }
            // Easing that does not depend on frame rate: at 30 fps the factor is 1 - 0.9 = 0.1, so
            // each frame covers a tenth of the remaining gap.
            plate = Mathf.Lerp(plate, armed ? 50f : 0f, 1 - Mathf.Pow(.9f, Time.deltaTime * 30));
            for (var i = 0; i < 4; i++)
            {
                // Bones 31 to 34 open in alternating directions, and absent bones are skipped.
                var bone = rig.Bone(31 + i);
                if (bone != null)
                    bone.localRotation *= Quaternion.AngleAxis((i % 2 == 0 ? 1 : -1) * plate, Vector3.forward);
            }
            // Whips show for the whole hold, but during a lash only once the clip passes its first
            // event flagged 128.
            var tailWhip = state == GanadoState.DogLashHold ||
                (state == GanadoState.DogLash && age >= MotionBank.Sequences[action].FirstEvent(128));
            for (var i = 0; i < back.Length; i++)
            {
                back[i].Object.SetActive(armed);
                if (armed)
                    back[i].Motion.SampleRole("colmillos_parasite_idle", Plugin.Now - parasiteAt +
                        i * MotionBank.Duration("colmillos_parasite_idle") / back.Length, true);
            }
            for (var i = 0; i < lash.Length; i++)
            {
                lash[i].Object.SetActive(tailWhip);
                if (!tailWhip) continue;
                // Lash time is counted from the first event flagged 64. Before that point the
                // whips loop their idle clip, and after it the attack plays from zero without
                // looping.
                var attack = state == GanadoState.DogLash ? age - MotionBank.Sequences[action].FirstEvent(64) : age;
                lash[i].Motion.SampleRole(state == GanadoState.DogLashHold ?
                    (i == 0 ? "colmillos_lash_hold" : "colmillos_lash_hold_alt") :
                    attack < 0 ? "colmillos_lash_idle" : "colmillos_lash_attack", Math.Max(0, attack) +
                        (state == GanadoState.DogLashHold && i == 2 ? 1.0 / 6 : 0), attack < 0);
                if (i == 1) lash[i].Motion.FlipColmillos(false);
            }
            // A new state, or the same state restarted with a different start, resets the
            // per-state bookkeeping.
            if (state != previous || start != lastStart)
            {
                // Entering within half a second puts lastAge just below zero, so the window
                // includes frame 0, since floor(-0.03) + 1 = 0. Joining later starts at the
                // current age, so events already passed stay silent.
                previous = state; lastStart = start; lastAge = age < .5 ? -.001 : age;
                events = 0; loop.Stop();
                // Entry sounds play only when the state is fresh, not when an update arrives late.
                if (age < .5)
                {
                    switch (state)
                    {
                        case GanadoState.DogPounce: Sound("leap"); break;
                        case GanadoState.DogFlinch: Sound("flinch"); break;
                        case GanadoState.DogBlown: Sound("hurt"); break;
                        case GanadoState.DogDead: Sound("death"); break;
                        case GanadoState.DogCatch: Sound("catch"); break;
                        case GanadoState.DogLash: Sound("lash"); Sound("lash_swing"); break;
                        case GanadoState.DogLashHold: Sound("lash_hit"); break;
                        case GanadoState.DogRelease: Sound("release"); break;
                    }
                }
                // Only the hold plays the bite loop; the loop was stopped above for every other
                // state.
                if (state == GanadoState.DogHold && sounds.TryGetValue("bite", out var bite))
                { loop.clip = bite; loop.volume = Plugin.Instance.AudioVolume; loop.Play(); }
            }
            if (state == GanadoState.DogLash && age >= 1f && (events & 2) == 0)
            {
                events |= 2;
                Sound("lash_tail");
            }
            if (!ColmillosRules.Locomotion(state) && MotionBank.Sequences.TryGetValue(action, out var sequence))
            {
                // Events are indexed at 30 per second. From lastAge 0.1 to age 0.2 the window
                // covers frames 4 to 6, clamped to the sequence length.
                var from = Math.Max(0, (int)Math.Floor(lastAge * 30) + 1);
                var to = Math.Min(sequence.Count - 1, (int)Math.Floor(age * 30));
                for (var i = from; i <= to; i++) SequenceSound(sequence.Sounds[i]);
            }
            if (ColmillosRules.Locomotion(state) && MotionBank.Sequences.TryGetValue(action, out var step))
            {
                // Steps play only if the body moved more than 0.001 units since the last call.
                if ((body.transform.position - lastPosition).sqrMagnitude > 1e-6f)
                {
                    var frame = motion.CurrentFrame; var foot = false;
                    for (var i = 0; i < step.Count; i++)
                    {
                        var authored = step.Frames[i];
                        // Selects authored frames passed since the last update and allows for loop
                        // wrap. From old frame 28 to frame 2 it takes frames above 28 and those up
                        // to 2.
                        if (frame >= oldFrame ? authored > oldFrame && authored <= frame : authored > oldFrame || authored <= frame)
                            SequenceSound(step.Sounds[i]);
                    }
                    for (var i = 0; i < step.Count; i++)
                        if (step.Sounds[i] is 3 or 5 or 6 or 9 or 10)
                        {
                            var authored = step.Frames[i];
                            if (frame >= oldFrame ? authored > oldFrame && authored <= frame : authored > oldFrame || authored <= frame)
                                foot = true;
                        }
                    // Picks a random clip from the first footstep surface that has clips and plays
                    // it at 40% of the volume setting.
                    if (foot && StartOfRound.Instance?.footstepSurfaces?.FirstOrDefault(s => s.clips != null && s.clips.Length > 0) is FootstepSurface surface)
                        source.PlayOneShot(surface.clips[UnityEngine.Random.Range(0, surface.clips.Length)], Plugin.Instance.AudioVolume * .4f);
                    oldFrame = frame;
                }
                else oldFrame = -1f;
            }
            else oldFrame = -1f;
            lastPosition = body.transform.position;
            if (state == GanadoState.DogDead)
            {
                // Seconds elapsed since the death clip ended.
                var gone = age - MotionBank.Duration(action);
                if (gone >= 1 && (events & 4) == 0) { events |= 4; Sound("dissolve"); }
                if (gone > 1)
                {
                    var size = Vector3.one * ColmillosRules.Scale;
                    // After the first second, height shrinks by 0.3 of Scale per second down to a
                    // floor of 0.1: it is 0.7 at gone 2 and hits the floor at gone 4. Meanwhile
                    // the body sinks 0.09 * Scale per second.
                    size.y *= Mathf.Max(.1f, 1 - (float)(gone - 1) * .3f);
                    body.transform.localScale = size;
                    body.transform.localPosition -= Vector3.up * (float)(gone - 1) * .09f * ColmillosRules.Scale;
                }
                // The body is hidden once five seconds have passed since the death clip ended.
                if (gone > 5) body.SetActive(false);
            }
            lastAge = age;
            // Keeps the bite loop in step with volume changes while it plays.
            loop.volume = Plugin.Instance.AudioVolume;
        }
    }
}
