/*
 * Presents a host's parasite and decides its cues, attacks and damage. PlagaAmbience turns elapsed
 * time into a bitmask of ambient and raised-posture cues. PlagaPresentation swaps the parasite
 * model and tendrils when the form changes; each call then picks a clip, samples it, and adjusts
 * aim, scale and root motion. PlagaRules holds the rolls, reaches and timing windows those choices
 * use, and PlagaDamageAccumulator converts incoming damage while carrying a remainder. A Harmony
 * postfix passes stun grenade explosions on the host to the plugin's flash handling.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
namespace RE4Ganados
{
    public sealed class PlagaAmbience
    {
        private double ambient;private double raisedAt;
        private PlagaForm form;private double birth=double.NaN;private int posture;private double postureStart;
        /// <summary>
        /// Returns bit 1 for an ambient cue and bit 2 for a raised-posture cue. A change of form or
        /// birth time restarts both timers, and Blade and Biter wait 2 seconds before their first
        /// ambient cue.
        /// </summary>
        public int Step(PlagaForm value,GanadoState state,double now,double born,int packet,double started,Func<int> random)
        {
            if(value!=form||born!=birth)
            {form=value;birth=born;ambient=born+(value==PlagaForm.Blade||value==PlagaForm.Biter?2:0);posture=0;}
            // No cue is produced before birth, once dead, or while burning.
            if(now<born||GanadoRules.Dead(state)||state==GanadoState.SpiderBurn)return 0;
            int ready=0;
            if(now>=ambient)
            {
                double interval=(value==PlagaForm.Blade||value==PlagaForm.Biter?30:31)/30.0;
                // Whole missed intervals are skipped so that only one cue fires per call: ambient
                // 10, now 12.5 and interval 1 move ambient to 13.
                ambient+=(Math.Floor((now-ambient)/interval)+1)*interval;ready|=1;
            }
            // The raised cue applies only to a Blade resting raised in mode 3, outside the emerge,
            // attack and hurt states. Leaving that posture clears the tracked packet, so
            // re-entering it restarts the timer.
            bool neutral=value==PlagaForm.Blade&&(packet&15)==3
                &&state!=GanadoState.PlagaEmerge&&state!=GanadoState.PlagaAttack&&state!=GanadoState.PlagaHurt;
            if(!neutral){posture=0;return ready;}
            if(posture!=packet||postureStart!=started)
            {posture=packet;postureStart=started;raisedAt=now+(15+Math.Abs(random()%5))/30.0;}
            if(now>=raisedAt)
            {raisedAt=now+(16+Math.Abs(random()%5))/30.0;ready|=2;}
            return ready;
        }
    }
        [HarmonyLib.HarmonyPatch(typeof(StunGrenadeItem),"StunExplosion")]
        internal static class PlagaNativeFlash
        {
            /// <summary>
            /// Harmony binds __0, __3 and __7 to the first, fourth and eighth arguments by
            /// position. Only the host with a positive fourth argument passes the position and
            /// player on to FlashArea.
            /// </summary>
            private static void Postfix(Vector3 __0,float __3,PlayerControllerB __7)
            {
                if(Plugin.Instance==null||!Plugin.Instance.IsHost||__3<=0||StartOfRound.Instance==null)return;
                Plugin.Instance.FlashArea(__0,__7);
            }
        }
    public sealed class PlagaPresentation
    {
        /// <summary>
        /// In crawler mode the body itself is the parasite and its own rig is animated; otherwise a
        /// separate model is parented to the host.
        /// </summary>
        private readonly GameObject body;private readonly Re4Rig host;private readonly GanadoHurtboxes hurtboxes;private readonly bool crawler;
        /// <summary>
        /// The local pose at construction is restored before each crawler root-motion offset and
        /// serves as the base for the death shrink.
        /// </summary>
        private readonly Vector3 basePosition;private readonly Vector3 baseScale;
        private PlagaForm form;private GameObject root;private Re4Rig rig;
        private readonly PlagaTracking tracking=new PlagaTracking();
        /// <summary>
        /// Each tendril keeps its own sampler and a phase offset in seconds.
        /// </summary>
        private readonly System.Collections.Generic.List<(GameObject,OriginalMotion,double)> tendrils=new System.Collections.Generic.List<(GameObject,OriginalMotion,double)>();
        private OriginalMotion motion;
        public PlagaPresentation(GameObject body,GanadoHurtboxes hurtboxes,bool crawler)
        {this.body=body;host=body.GetComponent<Re4Rig>();this.hurtboxes=hurtboxes;this.crawler=crawler;basePosition=body.transform.localPosition;baseScale=body.transform.localScale;}
        public Re4Rig Rig=>crawler?host:rig;
        public float HostInclination
        {
            get
            {
                Transform waist=host.Bone(3);
                // Gives the pitch of bone 3 in radians from its forward vector, positive when it
                // points down. The clamp keeps Asin defined when normalisation rounds slightly
                // past one.
                return waist==null?0:Mathf.Asin(Mathf.Clamp(-waist.forward.normalized.y,-1,1));
            }
        }
        public Vector3 Mouth
        {
            get
            {
                Re4Rig animated=Rig;
                // Uses bone 2 for crawlers and spiders and bone 9 otherwise, and falls back to the
                // body position when there is no rig or bone.
                Transform mouth=animated==null?null:animated.Bone(crawler||form==PlagaForm.Spider?2:9);
                return mouth==null?body.transform.position:mouth.position;
            }
        }
        public void SetForm(PlagaForm value)
        {
            // Repeated calls with the same form keep everything. A change destroys the tendrils
            // and the old model first, and every branch stores form last.
            if(form==value)return;tracking.Reset();
            foreach((GameObject old,OriginalMotion _,double __) in tendrils)UnityEngine.Object.Destroy(old);tendrils.Clear();
            if(root!=null)UnityEngine.Object.Destroy(root);root=null;rig=null;motion=null;
            // A crawler reuses the host rig and gets spider tendrils regardless of the requested
            // form.
            if(crawler){rig=host;motion=new OriginalMotion(host);CreateTendrils(true);form=value;return;}
            if(value==PlagaForm.None||value==PlagaForm.SpiderEmpty)
            {SetHumanHead(value==PlagaForm.None);hurtboxes.SetParasite(null);hurtboxes.SetHeadEnabled(value==PlagaForm.None);form=value;return;}
            string asset=value==PlagaForm.Blade?"plaga_blade":value==PlagaForm.Biter?"plaga_biter":"plaga_spider";
            // The model is parented to host bone 3 and keeps its local pose.
            root=Assets.Model(asset);root.transform.SetParent(host.Bone(3),false);rig=root.GetComponent<Re4Rig>();motion=new OriginalMotion(rig);
            if(value==PlagaForm.Blade||value==PlagaForm.Spider)CreateTendrils(value==PlagaForm.Spider);
            // Blade materials are made double-sided with culling off, and under HDRP
            // ValidateMaterial is called so the changed properties take effect.
            if(value==PlagaForm.Blade)
                foreach(Material material in root.GetComponent<SkinnedMeshRenderer>().sharedMaterials)
                {
                    if(material.HasProperty("_DoubleSidedEnable"))material.SetFloat("_DoubleSidedEnable",1);
                    if(material.HasProperty("_CullMode"))material.SetFloat("_CullMode",0);
                    if(material.shader.name.StartsWith("HDRP/"))
                        UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(material);
                }
            hurtboxes.SetParasite(root.GetComponent<SkinnedMeshRenderer>());SetHumanHead(false);form=value;
        }
        private void SetHumanHead(bool visible)
        {
            foreach(var renderer in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if(renderer.gameObject.name.EndsWith("_head",StringComparison.Ordinal))renderer.gameObject.SetActive(visible);
                else if(renderer.gameObject.name.EndsWith("_stump",StringComparison.Ordinal))renderer.gameObject.SetActive(!visible);
            }
        }
        private void CreateTendrils(bool spider)
        {
            // Spiders get three tendrils on bones 33 to 35, and Blades get four on bones 22 to 25.
            if(rig==null)return;int count=spider?3:4;
            for(int index=0;index<count;index++)
            {
                GameObject source=Assets.Model(spider?"plaga_spider_tendril":"plaga_tendril");
                source.transform.SetParent(rig.Bone((spider?33:22)+index),false);
                Vector3 attach=spider?index==0?new Vector3(-.1850049f,-.06632251f,2.804744f):index==1?new Vector3(0,0,3.36674f):
                    new Vector3(.6684611f,0,Mathf.PI):
                    index==0?new Vector3(-.6632251f,0,0):index==1?new Vector3(0,0,.61086524f):index==2?new Vector3(0,0,-.5235988f):Vector3.zero;
                // The attach vector holds radians, applied as rotations about z, then negated y,
                // then negated x.
                source.transform.localRotation=Quaternion.AngleAxis(attach.z*Mathf.Rad2Deg,Vector3.forward)*
                    Quaternion.AngleAxis(-attach.y*Mathf.Rad2Deg,Vector3.up)*
                    Quaternion.AngleAxis(-attach.x*Mathf.Rad2Deg,Vector3.right);
                // Integer division spreads the phases. For a Spider, 100/3 gives 33 frames, so
                // phases of 0, 1.1 and 2.2 seconds; a Blade gets 0, 0.83, 1.67 and 2.5.
                tendrils.Add((source,new OriginalMotion(source.GetComponent<Re4Rig>()),index*(100/count)/30.0));
            }
        }
        public void Present(PlagaForm value,GanadoState state,double age,double parasiteAge,int variant,Vector3 target,double coreAttackAt=-1,int posture=0,double postureStarted=0)
        {
            // This is read before SetForm updates form, so the burst fires only on the call that
            // first shows an emerging parasite within half a second.
            bool change=form!=value;
            SetForm(value);
            if(change&&!crawler&&state==GanadoState.PlagaEmerge&&age<.5f)
            {
                Transform neck=host.Bone(3);
                if(neck!=null)HeadLossEffects.Burst(neck.position);
            }
            // Headless forms and missing rigs stop here, after SetForm has already set head
            // visibility.
            if(value==PlagaForm.None||value==PlagaForm.SpiderEmpty||motion==null||Rig==null)return;
            bool active=parasiteAge>=0;
            if(root!=null)root.SetActive(active);
            // A negative parasite age means it has not appeared yet, so the model is hidden and
            // the head hurtbox is off.
            if(!active){hurtboxes.SetHeadEnabled(false);return;}
            hurtboxes.SetHeadEnabled(!crawler);
            // A pending core attack overrides the state for attached parasites and times the clip
            // from coreAttackAt.
            if(!crawler&&coreAttackAt>=0&&!GanadoRules.Dead(state)&&state!=GanadoState.PlagaHurt)
            {state=GanadoState.PlagaAttack;age=Plugin.Now-coreAttackAt;}
            if(root!=null&&value==PlagaForm.Biter)
                root.transform.localScale=Vector3.one*(state==GanadoState.PlagaHurt&&age<1?.3f:1);
            string role;double playback=age;bool loop=false;
            if(crawler){role=GanadoRules.Clip(state,variant);loop=GanadoRules.Loops(state);}
            else
            {
                string prefix=value==PlagaForm.Blade?"plaga_blade_":"plaga_biter_";
                if(state==GanadoState.PlagaDie)
                    role=value==PlagaForm.Spider?"plaga_spider_attached_die":prefix+8;
                else if(state==GanadoState.PlagaHurt)
                    role=PlagaRules.HurtRole(value,variant,(posture&16)!=0);
                else if(state==GanadoState.PlagaAttack)
                {
                    if(value==PlagaForm.Spider)
                        role=(variant&8)!=0?"plaga_spider_poison":"plaga_spider_bite";
                    else
                    {
                        // Blade attacks with variant bit 16 skip the windup. Otherwise clip 9
                        // plays first: with a 0.5 s windup and age 0.8, the slot clip plays at
                        // 0.3.
                        float windup=value==PlagaForm.Blade&&(variant&16)!=0?0:
                            MotionBank.Duration(prefix+9);
                        // Biter slots cycle from 3 to 6 with the variant.
                        int next=value==PlagaForm.Blade?PlagaRules.BladeSlot(variant):3+variant%4;
                        role=prefix+(age<windup?9:next);playback=age<windup?age:age-windup;
                    }
                }
                else if(posture!=0)
                {
                    role=ParasitePosture.Role(value,posture);
                    // Posture playback uses its own start time plus the packet's frame offset.
                    playback=ParasitePosture.Age(posture,Plugin.Now-postureStarted);
                    loop=ParasitePosture.Loop(posture);
                }
                else
                {
                    // The opening clip plays until its duration passes, then the looping idle
                    // takes over; a Biter idles on clip 0 or 1 by variant parity.
                    string opening=value==PlagaForm.Spider?"plaga_spider_appear":
                        prefix+(value==PlagaForm.Biter?2:0);
                    double duration=MotionBank.Duration(opening);
                    role=parasiteAge<duration?opening:value==PlagaForm.Spider?"plaga_spider_idle":
                        prefix+(value==PlagaForm.Blade?0:variant&1);
                    // After the opening, playback is clamped both to the time since the opening
                    // ended and to the state age.
                    playback=parasiteAge<duration?parasiteAge:Math.Max(0,Math.Min(age,parasiteAge-duration));
                    loop=parasiteAge>=duration;
                }
            }
            if(value==PlagaForm.Biter&&root!=null)root.transform.localRotation=Quaternion.identity;
            // Crawler walking and running use Play with a start time; every other clip is sampled
            // by role.
            if(crawler&&(state==GanadoState.SpiderWalk||state==GanadoState.SpiderRun))
                motion.Play(state,playback,variant,Plugin.Now-age);
            else motion.SampleRole(role,playback,loop);
            if(crawler)
            {
                body.transform.localPosition=basePosition;
                // Only the vertical root track is applied, relative to frame 0, in thousandths
                // scaled by the body's base height, and only for landing, leaping, getting up and
                // burning.
                var track=MotionBank.Clips[role].Tracks.FirstOrDefault(t=>t.Kind==AnimKind.Root);
                if(track!=null&&(state==GanadoState.SpiderLand||state==GanadoState.SpiderLeap||
                    state==GanadoState.SpiderGetUp||state==GanadoState.SpiderBurn))
                {
                    float frame=MotionBank.Frame(role,playback,false);
                    body.transform.localPosition+=Vector3.up*(track.Axes[1].At(frame)-track.Axes[1].At(0))*.001f*baseScale.y;
                }
                if(state==GanadoState.SpiderHold)
                {
                    Transform mouth=rig.Bone(2);
                    // While holding, the whole body shifts so its mouth bone sits on the target.
                    if(mouth!=null)body.transform.position+=target-mouth.position;
                }
                if(state==GanadoState.SpiderDie)
                {
                    // After the death clip the body shrinks 30% per second down to 10%, so two
                    // seconds past the clip gives 0.4. Three seconds past the clip it is hidden.
                    body.transform.localScale=baseScale*Mathf.Max(.1f,1-(float)Math.Max(0,age-MotionBank.Duration(role))*.3f);
                    if(age>MotionBank.Duration(role)+3)body.SetActive(false);
                }
            }
            if(value==PlagaForm.Spider&&!crawler&&root!=null)
            {
                // The spider turns only by yaw and grows toward full size: after one second, 1 -
                // 0.9^30 is about 0.958.
                tracking.Step(Plugin.Now,PlagaTracking.Desired(host.transform,target),true,(posture&16)!=0);
                root.transform.localRotation=Quaternion.Euler(0,tracking.Yaw,0);
                root.transform.localScale=Vector3.one*(float)(1-Math.Pow(.9,Math.Max(0,parasiteAge)*30));
            }
            if(value==PlagaForm.Blade||value==PlagaForm.Biter)
            {
                // Blade and Biter aim through the rig, and a Blade also follows the host's pitch
                // in degrees.
                tracking.Step(Plugin.Now,PlagaTracking.Desired(host.transform,target),false);
                PlagaTracking.Apply(rig,tracking.Yaw,
                    value==PlagaForm.Blade?HostInclination*Mathf.Rad2Deg:0);
            }
            if(value==PlagaForm.Biter&&root!=null)
            {
                root.transform.localRotation=Quaternion.identity;
                // During a Biter attack the whole model turns so the mouth bone points along the
                // line to the target. Near-zero vectors are skipped because no direction can be
                // taken from them.
                if(state==GanadoState.PlagaAttack)
                {
                    Transform mouth=rig.Bone(9);
                    if(mouth!=null)
                    {
                        Vector3 desired=target-root.transform.position;
                        Vector3 actual=mouth.position-root.transform.position;
                        if(desired.sqrMagnitude>1e-4f&&actual.sqrMagnitude>1e-4f)
                            root.transform.rotation=Quaternion.FromToRotation(actual,desired)*root.transform.rotation;
                    }
                }
            }
            // Tendrils loop from the parasite's age plus their own phase. A Blade uses its own
            // tendril clip, and every other form uses the spider one.
            foreach((GameObject _,OriginalMotion tendrilMotion,double phase) in tendrils)
                tendrilMotion.SampleRole(value==PlagaForm.Blade?"plaga_tendril":"plaga_spider_tendril",
                    Math.Max(0,parasiteAge)+phase,true);
            // A dying parasite shrinks linearly to nothing over the death clip; the 0.01 floor
            // avoids dividing by zero.
            if(state==GanadoState.PlagaDie&&root!=null)
                root.transform.localScale=Vector3.one*Mathf.Max(0,1-(float)age/Mathf.Max(.01f,MotionBank.Duration(role)));
        }
        /// <summary>
        /// Tests the player's capsule against spheres on chosen bones: a Blade checks bones 16 to
        /// 21, spiders and crawlers check bone 2, and others check bone 9.
        /// </summary>
        public bool Contact(PlayerControllerB player,float sourceRadius,bool blade,bool idleCeiling=false)
        {
            if(Rig==null||player.thisController==null)return false;
            // The source radius is given in thousandths and is scaled by the body's height.
            float radius=sourceRadius*.001f*body.transform.localScale.y;
            CharacterController controller=player.thisController;var controllerTransform=controller.transform;
            Vector3 scale=controllerTransform.lossyScale;Vector3 center=controllerTransform.TransformPoint(controller.center);
            Vector3 axis=controllerTransform.up;
            float bodyRadius=controller.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z));
            // Half the capsule's inner segment is half its scaled height less the end radius,
            // never negative.
            float halfTravel=Mathf.Max(0,controller.height*Mathf.Abs(scale.y)*.5f-bodyRadius);
            int minimum=blade?16:form==PlagaForm.Spider||crawler?2:9;
            for(int index=minimum;index<=(blade?21:form==PlagaForm.Spider||crawler?2:9);index++)
            {
                Transform bone=Rig.Bone(index);if(bone==null)continue;
                // With idleCeiling set, bones more than 2.5 scaled units above the body are
                // ignored.
                if(idleCeiling&&bone.position.y>body.transform.position.y+2.5f*body.transform.localScale.y)continue;
                Vector3 offset=bone.position-center;
                // Clamping the projection finds the nearest point on the segment; the shapes
                // overlap when its squared distance is within the summed radii.
                float along=Mathf.Clamp(Vector3.Dot(offset,axis),-halfTravel,halfTravel);
                if((offset-axis*along).sqrMagnitude<=(radius+bodyRadius)*(radius+bodyRadius))return true;
            }
            return false;
        }
    }
    /// <summary>
    /// 1-3 are the attached forms and Sprawl stays last; Human is the host without a parasite.
    /// </summary>
    public enum PlagaForm : byte { None, Blade, Biter, Spider, Crawler, SpiderEmpty, Mantis, Sprawl, Human = None }
    public enum PlagaCore { None }
    public static class PlagaRules
    {
        public const int HostHealth=3000;public const int CrawlerHealth=1000;
        public const int EncounterLimit=2;public const double CrawlerLifetime=30;
        public const double AttackWait=1.5,HitWait=.5;
        /// <summary>
        /// Spider hurt clips alternate by variant parity; other forms use clip 8 when raised and 7
        /// otherwise.
        /// </summary>
        public static string HurtRole(PlagaForm form,int variant,bool raised)
        {
            if(form==PlagaForm.Spider)return variant%2==0?"plaga_spider_hurt":"plaga_spider_hurt_alt";
            return (form==PlagaForm.Biter?"plaga_biter_":"plaga_blade_")+(raised?8:7);
        }
        /// <summary>
        /// Requires fewer than two active and a roll residue of 0 to 4 out of 10, which 130 of the
        /// 256 byte values give.
        /// </summary>
        public static bool Transform(bool eligible,bool headLost,bool bomber,
            bool finalHit,bool suppressed,int active,byte roll)
            =>eligible&&!headLost&&!bomber&&finalHit&&!suppressed&&active<2&&roll%10<=4;
        /// <summary>
        /// Yields 1, 31 or 61 ticks.
        /// </summary>
        public static int BirthTicks(byte roll)=>roll%3*30+1;
        /// <summary>
        /// Maps a roll to Blade, Biter or Spider.
        /// </summary>
        public static PlagaForm Select(byte roll)=>(PlagaForm)(1+roll%3);
        public static int MotionAttributes(string role)=>role switch
        {
            "plaga_biter_2"=>16388,
            "plaga_biter_3"or"plaga_biter_4"or"plaga_biter_5"or"plaga_biter_6"
                =>16512,
            "plaga_biter_9"or"plaga_biter_10"=>16384,
            _=>0
        };
        public static float Reach(PlagaForm form,bool poisonReady)
            =>form==PlagaForm.Spider?(poisonReady?3500:1300)
                :form==PlagaForm.Biter?2000
                :3000;
        /// <summary>
        /// Facing must be at least cos 45 degrees and height within 1500; None and Crawler never
        /// attack.
        /// </summary>
        public static bool CanAttack(PlagaForm form,float distance,float height,float facing,
            bool clear,bool ready,bool poisonReady)
            =>form!=PlagaForm.None&&form!=PlagaForm.Crawler&&ready&&clear
                &&Math.Abs(height)<=1500
                &&facing>=.70710677f
                &&distance<=Reach(form,poisonReady);
        /// <summary>
        /// Even variants use slot 3 with delay 34 and window 8; odd ones use slot 4, delay 28 and
        /// window 6.
        /// </summary>
        public static int BladeSlot(int variant)=>(variant&1)==0?3:4;
        public static int BladeDelay(int variant)=>(variant&1)==0?34:28;
        public static int BladeWindow(int variant)=>(variant&1)==0?8:6;
        /// <summary>
        /// A rise above 500 wins; otherwise horizontal bands under 1200 and under 1800 choose 3, 4
        /// or 5.
        /// </summary>
        public static int BiterSlot(float horizontal,float rise)
            =>rise>500?6:horizontal<1200?3:horizontal<1800?4:5;
        /// <summary>
        /// True when age has reached the tick range from start to start+ticks and previous had not
        /// yet passed it. With start 34 and ticks 8, previous 1.1 (33 ticks) and age 1.2 (36 ticks)
        /// give true.
        /// </summary>
        public static bool Window(double previous,double age,int start,int ticks)
            =>age*30>=start&&previous*30<start+ticks;
        /// <summary>
        /// A leap needs facing above cos 30 degrees.
        /// </summary>
        public static bool CrawlerLeap(float distance,float facing,bool clear,bool occupied,bool ready)
            =>distance<2000&&facing>.8660254f&&clear&&!occupied&&ready;
        public static bool CrawlerCatch(float x,float height,float forward,bool clear,bool occupied)
            =>!occupied&&clear&&Math.Abs(x)<=300&&Math.Abs(height)<=250&&forward>=0&&forward<=1000;
        /// <summary>
        /// Counts ticks elapsed, capped at 50 in total: previous 1.5 (45) and age 2.0 (60, capped
        /// at 50) give 5.
        /// </summary>
        public static int BiteTicks(double previous,double age)
            =>Math.Max(0,Math.Min(50,(int)(age*30))
                -Math.Min(50,Math.Max(0,(int)(previous*30))));
        /// <summary>
        /// A flash forces 9999; otherwise damage doubles, capped at 19998.
        /// </summary>
        public static int CrawlerDamage(int baseDamage,bool flash)
            =>flash?9999:Math.Min(19998,Math.Max(0,baseDamage)*2);
        public static bool Exposed(PlagaForm form)=>form!=PlagaForm.None
            &&form!=PlagaForm.SpiderEmpty;
    }
    public sealed class PlagaDamageAccumulator
    {
        private double remainder;
        /// <summary>
        /// Scales damage by axeDamage/380 and carries the fraction. Native 100 with axe 1 adds
        /// about 0.263 per call, so the fourth call returns 1 and keeps about 0.05. The 1e-9 stops
        /// round-off just below a whole number from losing a point.
        /// </summary>
        public int Take(int nativeDamage,int axeDamage)
        {
            remainder+=Math.Max(0,nativeDamage)*axeDamage/380.0;
            int amount=(int)Math.Floor(remainder+1e-9);remainder-=amount;return amount;
        }
    }
}
