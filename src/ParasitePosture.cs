/*
 * Drives the idle and posture cycle of an attached parasite as a small state machine and packs its
 * state into one integer. The constructor picks a start mode per form. Step advances modes as
 * clips finish or as the target's distance and inclination change, and Idle re-enters a resting
 * mode with a random choice. Packet, Valid, Role, Loop and Age let a receiver check a packet and
 * turn it back into a clip name, a loop flag and a playback time. Pause and Resume shift the start
 * time so that paused time does not count toward clip age.
 */
using System;
namespace RE4Ganados
{
    public sealed class ParasitePosture
    {
        private double paused=-1;
        public readonly PlagaForm Form;
        private bool spiderCenter;
        private int offset;private double hitReady;
        public int Mode{get;private set;}
        public double Started{get;private set;}
        public bool Raised{get;private set;}
        /// <summary>
        /// The low four bits hold the mode, the value 16 is the raised or centred flag, and the
        /// bits from 8 up hold the frame offset, which Valid limits to 14.
        /// </summary>
        public int Packet=>Mode|(Raised||spiderCenter?16:0)|offset<<8;
        public ParasitePosture(PlagaForm form,double now){Form=form;Started=now;Mode=form==PlagaForm.Spider?10:form==PlagaForm.Biter?6:1;}
        public static bool Attached(PlagaForm form)=>form==PlagaForm.Blade||form==PlagaForm.Biter||form==PlagaForm.Spider;
        public static bool Valid(PlagaForm form,int packet)
        {
            // Zero is accepted for any form. Negative packets, bits inside the mask and offsets
            // above 14 are refused before the per-form rules run.
            if(packet==0)return true;if(packet<0||(packet&-3872)!=0||packet>>8>14)return false;int m=packet&15;
            // Blade modes 1 and 2 must carry nothing else, mode 3 needs the flag, and modes 4 and
            // 5 allow the flag but no offset.
            if(form==PlagaForm.Blade)return(m==1||m==2)&&packet==m||m==3&&(packet&16)!=0||(m==4||m==5)&&packet>>8==0;
            if(form==PlagaForm.Biter)return(m==1||m==2||m==6)&&(packet&~15)==0;
            return form==PlagaForm.Spider&&m>=7&&m<=10&&(packet&~31)==0;
        }
        public static string Role(PlagaForm form,int packet)=>(form==PlagaForm.Spider?((packet&15)==8?"plaga_spider_rear":(packet&15)==9?"plaga_spider_duck":(packet&15)==10?"plaga_spider_appear":"plaga_spider_idle"):(form==PlagaForm.Blade?"plaga_blade_":"plaga_biter_")+((packet&15)==2?1:(packet&15)==3?2:(packet&15)==4?10:(packet&15)==5?9:(packet&15)==6?2:0));
        public static bool Loop(int packet){int mode=packet&15;return mode==1||mode==2||mode==3||mode==7||mode==8||mode==9;}
        /// <summary>
        /// The offset counts frames at 30 per second, so offset 6 at age 1.0 gives 1.2 seconds.
        /// </summary>
        public static double Age(int packet,double age)=>Math.Max(0,age)+(packet>>8)/30.0;
        public void Pause(double now){if(paused<0)paused=now;}
        /// <summary>
        /// Only the first Pause counts. Resume adds the paused span to Started, so pausing at 5 and
        /// resuming at 7 moves Started forward by 2.
        /// </summary>
        public bool Resume(double now)
        {
            if(paused<0)return false;double pause=Math.Max(0,now-paused);
            Started+=pause;paused=-1;return true;
        }
        private void Enter(int mode,double now,int frame=0){Mode=mode;Started=now;offset=frame;}
        public void Idle(double now,Func<int> random,bool raised=false)
        {
            Raised=Form==PlagaForm.Blade&&raised;
            // Only a Blade can rest raised. It does so in mode 3 with a random start frame;
            // otherwise a coin flip picks mode 1 or 2.
            Enter(Form==PlagaForm.Spider?7:Raised?3:(random()&1)!=0?1:2,now,Raised?random()%15:0);
            paused=-1;
        }
        /// <summary>
        /// Contact needs a raised Blade resting in mode 3 that is not paused, at least 3 seconds
        /// after the last Hit.
        /// </summary>
        public bool ContactReady(double now)=>Form==PlagaForm.Blade&&Mode==3&&Raised&&paused<0&&now>=hitReady;
        public void Hit(double now)=>hitReady=now+3;
        public bool Step(double now,float distance,float inclination,Func<int> random)
        {
            if(paused>=0)return false;
            double age=Math.Max(0,now-Started);bool changed=false;
            if(Form==PlagaForm.Spider)
            {
                // Once the inclination exceeds 30 degrees the centred flag is set, and nothing in
                // this class clears it.
                if(Mode!=10&&!spiderCenter&&Math.Abs(inclination)>(float)(Math.PI/6))
                {spiderCenter=true;changed=true;}
                // Mode 7 is checked after 10 frames. Steeply up (over 60 degrees) or a target
                // nearer than 5 picks 8, and steeply down picks 9. Mode 8 returns to 7 when the
                // target is beyond 8 and under 45 degrees, or below -30 degrees. Mode 9 returns to
                // 7 when the angle rises above -45.
                int next=Mode;
                if(Mode==10)
                {
                    if(age<MotionBank.Duration("plaga_spider_appear"))return false;
                    next=7;
                }
                else if(Mode==7&&age*30+1e-7>=10)
                    next=inclination>(float)(Math.PI/3)?8:inclination<-(float)(Math.PI/3)?9:distance<5?8:7;
                else if(Mode==8&&(distance>8&&inclination<(float)(Math.PI/4)||inclination<-(float)(Math.PI/6)))next=7;
                else if(Mode==9&&inclination>-(float)(Math.PI/4))next=7;
                if(next!=Mode){Enter(next,now);return true;}return changed;
            }
            // Raising takes effect 20 frames into mode 5 and lowering 36 frames into mode 4,
            // before their clips end. The 1e-7 absorbs rounding in age*30.
            if(Mode==5&&age*30+1e-7>=20&&!Raised){Raised=true;changed=true;}
            if(Mode==4&&age*30+1e-7>=36&&Raised){Raised=false;changed=true;}
            // Nothing else changes until the current clip, offset included, has played out.
            if(Age(Packet,age)+1e-7<MotionBank.Duration(Role(Form,Packet)))return changed;
            if(Form==PlagaForm.Biter){Idle(now,random);return true;}
            // After a Blade clip, modes 4 and 5 end in idle. A raised Blade lowers with one chance
            // in four when the target is beyond 7. A lowered one raises with one chance in four,
            // or whenever the target is nearer than 5.
            if(Mode==4){Raised=false;Idle(now,random);}
            else if(Mode==5){Raised=true;Idle(now,random,true);}
            else if(Raised&&(random()&3)==0&&distance>7)Enter(4,now);
            else if(!Raised&&((random()&3)==0||distance<5))Enter(5,now);
            else Idle(now,random,Raised);
            return true;
        }
    }
}
