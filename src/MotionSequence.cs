/*
 * Loads animation clips and their SEQ frame tables from a folder and answers timing questions at
 * 30 entries per second. MotionSequence parses a 4-byte header, then four bytes per entry: a
 * 16-bit frame value divided by 64, a sound byte and a flag byte. MotionBank stores both by role
 * name and prefers the sequence when one exists, falling back to the clip's MaxFrame. Flag masks
 * 2, 4 and 128 feed the kick, reaction-end and prone checks built on GanadoRules and
 * DamageReactionRules.
 */
using System;
using System.IO;
using System.Linq;

namespace RE4Ganados
{
    public sealed class MotionSequence {
        public readonly float[] Frames;
        public readonly byte[] Flags,Sounds;
        public int Count=>Frames.Length;
        public MotionSequence(byte[] data) {
            using var r=new BinaryReader(new MemoryStream(data));
            int count=r.ReadUInt16();r.ReadUInt16();
            // The second header field is read and discarded. A count of 0 or over 10001 is
            // rejected, as is data shorter than the header plus four bytes per entry.
            if(count==0||count>10001||4+count*4>data.Length)throw new InvalidDataException("Invalid SEQ size");
            Frames=new float[count];Flags=new byte[count];Sounds=new byte[count];
            for(int index=0;index<count;index++) {
                Frames[index]=r.ReadUInt16()/64f;Sounds[index]=r.ReadByte();Flags[index]=r.ReadByte();
            }
        }
        /// <summary>
        /// age×30 gives a fractional entry index. Looping wraps it modulo Count, otherwise it
        /// clamps to the last entry. The result is lerped toward the next entry, but that is
        /// clamped and never wraps to 0. At age 0.05, raw is 1.5, so the result is halfway between
        /// entries 1 and 2.
        /// </summary>
        public float At(double age,bool loop) {
            double raw=Math.Max(0,age)*30.0;
            int first=loop?(int)(raw%Count):Math.Min(Count-1,(int)Math.Min(raw,Count-1));
            int second=Math.Min(Count-1,first+1);float blend=(float)(raw-Math.Floor(raw));
            return Frames[first]+(Frames[second]-Frames[first])*blend;
        }
        public float FirstEvent(byte mask) {
            // Returns the time in seconds of the first entry sharing a bit with mask, or infinity
            // if none does.
            for(int i=0;i<Count;i++)if((Flags[i]&mask)!=0)return i/30f;
            return float.PositiveInfinity;
        }
        public bool Crossed(double previous,double current,byte mask) {
            // Checks entries after the one holding previous, up to the one holding current.
            // Previous 0.05 (entry 1) and current 0.15 (entry 4) check entries 2–4. If current is
            // not later, the range is empty.
            int first=Math.Max(0,(int)Math.Floor(previous*30)+1),last=Math.Min(Count-1,(int)Math.Floor(current*30));
            for(int i=first;i<=last;i++)if((Flags[i]&mask)!=0)return true;return false;
        }
        public bool Active(double age,byte mask) {
            int frame=Math.Min(Count-1,(int)Math.Max(0,age*30));
            return (Flags[frame]&mask)!=0;
        }
    }
    public static class MotionBank {
        /// <summary>
        /// Both tables are keyed by role, the file name after its "em10_" prefix, and are shared by
        /// every caller.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string,FcvClip> Clips=new();
        public static readonly System.Collections.Generic.Dictionary<string,MotionSequence> Sequences=new();
        public static void Load(string path) {
            foreach(string file in Directory.GetFiles(path,"em10_*.fcv")) {
                string role=Path.GetFileNameWithoutExtension(file)[5..];
                Clips[role]=new FcvClip(File.ReadAllBytes(file));
                string sequence=Path.Combine(path,"em10_"+role+".seq");
                if(File.Exists(sequence))Sequences[role]=new MotionSequence(File.ReadAllBytes(sequence));
            }
            // Loading requires a "grab" sequence; if it is absent, the dictionary indexer throws
            // KeyNotFoundException.
            if(!Sequences["grab"].Flags.Any(f=>(f&2)!=0))
                throw new InvalidDataException("Original grab SEQ has no contact events");
        }
        public static float Duration(string role) {
            // Without a sequence, the length is MaxFrame+1 frames of the clip.
            return Sequences.TryGetValue(role,out var sequence)?sequence.Count/30f:(Clips[role].MaxFrame+1)/30f;
        }
        /// <summary>
        /// For the listed reaction states, the reaction ends at the first flag-4 entry when that
        /// comes before the full duration.
        /// </summary>
        public static float ReactionDuration(GanadoState state,int variant,string actualRole=null) {
            string role=actualRole??GanadoRules.Clip(state,variant);
            float end=Duration(role);
            if((state==GanadoState.Flinch||state==GanadoState.LegFlinch||state==GanadoState.LegPain||
                state==GanadoState.LegStagger||state==GanadoState.BackFlinch||state==GanadoState.Disarm)&&
                Sequences.TryGetValue(role,out var sequence))end=Math.Min(end,sequence.FirstEvent(4));
            return end;
        }
        /// <summary>
        /// Falling states count as prone only once the clip has finished. Down-hit states always
        /// count. Get-up states count while the current entry carries flag 128.
        /// </summary>
        public static bool Prone(GanadoState state,double age,int variant) {
            string role=GanadoRules.Clip(state,variant);
            if(DamageReactionRules.Falling(state))return age>=Duration(role);
            if(DamageReactionRules.DownHit(state))return true;
            return DamageReactionRules.GettingUp(state)&&Sequences.TryGetValue(role,out var sequence)&&sequence.Active(age,128);
        }
        /// <summary>
        /// Ladder states are vulnerable except during the last 20% of LadderTop.
        /// </summary>
        public static bool LadderVulnerable(GanadoState state,double age,int variant)
            => (state==GanadoState.LadderMount||state==GanadoState.LadderClimb||state==GanadoState.LadderTop)&&
            !(state==GanadoState.LadderTop&&age>=Duration(GanadoRules.Clip(state,variant))*.8);
        public static bool Kickable(GanadoState state,double age,int variant) {
            if(!GanadoRules.Kickable(state,age,ReactionDuration(state,variant)))return false;
            // LegStagger is kickable only after the first flag-2 entry of the "leg_stagger"
            // sequence.
            return state!=GanadoState.LegStagger||age>=Sequences["leg_stagger"].FirstEvent(2);
        }
        /// <summary>
        /// Gives the root-track displacement between two ages: X is negated, Y is dropped and units
        /// are scaled by 0.001. Returns zero if time did not advance or the clip has no root track.
        /// </summary>
        public static System.Numerics.Vector3 ReactionStep(string role,double previous,double current) {
            if(current<=previous)return System.Numerics.Vector3.Zero;
            var motion=Clips[role].Tracks.FirstOrDefault(t=>t.Kind==AnimKind.Root);
            if(motion==null)return System.Numerics.Vector3.Zero;
            float start=Frame(role,Math.Max(0,previous),false),end=Frame(role,current,false);
            return new System.Numerics.Vector3(
                -(motion.Axes[0].At(end)-motion.Axes[0].At(start)),0,
                motion.Axes[2].At(end)-motion.Axes[2].At(start))*.001f;
        }
        public static float Frame(string role,double age,bool loop) {
            return Sequences.TryGetValue(role,out var sequence)?sequence.At(age,loop):
                (loop?(float)(Math.Max(0,age)*30%Math.Max(1,Clips[role].MaxFrame)):
                (float)Math.Min(Clips[role].MaxFrame,Math.Max(0,age)*30));
        }
    }
    public static class MotionRules {
        /// <summary>
        /// Law of cosines: the distance along the reach line from the first joint to the foot of
        /// the perpendicular from the middle joint. With a=3, b=4 and reach 5: (9−16+25)/10=1.8.
        /// Reach is floored at 0.0001 to avoid dividing by zero.
        /// </summary>
        public static float ElbowAlong(float a,float b,float reach)=>(a*a-b*b+reach*reach)/(2*Math.Max(.0001f,reach));
    }
}
