/*
 * Sends the host's enemy settings to clients as a named Netcode message and chooses which copy
 * gameplay reads. On the host, Tick checks the local settings once per second. When they have
 * changed, it sends the 80-byte record to every other connected client. A client keeps a received
 * record only if it came from client id 0 and passes Valid. Until then, the client reads its own
 * local settings. Register must run before any messages arrive, and Clear undoes it.
 */
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
namespace RE4Ganados
{
    public sealed class EnemyHostSettings
    {
        public int GanadoSet,RegeneratorWeight,ArmaduraWeight,ColmillosWeight;
        public bool Enabled,Mobs,Loot,ScaleDifficulty;
        public int DayCount,NightCount,MobPercent,IndoorSpiderWeight,SalvadorWeight,BellaWeight,Health,GrabDamage,AxeDamage;
        public int GarradorWeight,FacilityGanadoWeight=20,IronMaidenPercent=25,RegeneratorMax=2,ArmaduraMax=3,ColmillosMax=4;
        /// <summary>
        /// Applied to received records. A record that fails leaves the previous remote copy in
        /// place. ColmillosMax must also be even, so 2 through 12 in steps of 2 pass and 7 fails.
        /// </summary>
        public bool Valid => GanadoSet is>=0 and<=2 && FacilityGanadoWeight is>=0 and<=1000 && IronMaidenPercent is>=0 and<=100 && GarradorWeight is>=0 and<=1000 && RegeneratorWeight is>=0 and<=1000 && ArmaduraWeight is>=0 and<=1000 && RegeneratorMax is>=1 and<=8 && ArmaduraMax is>=1 and<=8 && ColmillosWeight is>=0 and<=1000 && ColmillosMax is>=2 and<=12 && ColmillosMax % 2 == 0 && SalvadorWeight is>=0 and<=1000 && BellaWeight is>=0 and<=1000 && IndoorSpiderWeight is>=0 and<=1000 && DayCount is>=0 and<=8 && NightCount is>=0 and<=8 && MobPercent is>=0 and<=100 && Health is>=1 and<=30 && GrabDamage is>=1 and<=50 && AxeDamage is>=1 and<=80;
        /// <summary>
        /// The field order here is the wire format and must match Read exactly. Nineteen 4-byte
        /// ints plus four 1-byte bools make the 80 bytes that Send allocates and Receive demands.
        /// </summary>
        public void Write(ref FastBufferWriter w)
        {
            w.WriteValueSafe(ref GanadoSet);w.WriteValueSafe(ref FacilityGanadoWeight);w.WriteValueSafe(ref ScaleDifficulty);
            w.WriteValueSafe(ref Enabled);w.WriteValueSafe(ref Mobs);w.WriteValueSafe(ref DayCount);w.WriteValueSafe(ref NightCount);
            w.WriteValueSafe(ref MobPercent);w.WriteValueSafe(ref IndoorSpiderWeight);w.WriteValueSafe(ref SalvadorWeight);w.WriteValueSafe(ref BellaWeight);
            w.WriteValueSafe(ref Health);w.WriteValueSafe(ref GrabDamage);w.WriteValueSafe(ref AxeDamage);w.WriteValueSafe(ref Loot);
            w.WriteValueSafe(ref ColmillosWeight);w.WriteValueSafe(ref ColmillosMax);
            w.WriteValueSafe(ref RegeneratorWeight);w.WriteValueSafe(ref RegeneratorMax);w.WriteValueSafe(ref ArmaduraWeight);w.WriteValueSafe(ref ArmaduraMax);w.WriteValueSafe(ref GarradorWeight);w.WriteValueSafe(ref IronMaidenPercent);
        }
        /// <summary>
        /// Reads the fields in the order Write emits them. No range check happens here; Receive
        /// applies Valid afterwards.
        /// </summary>
        public static EnemyHostSettings Read(ref FastBufferReader r)
        {var s=new EnemyHostSettings();r.ReadValueSafe(out s.GanadoSet);r.ReadValueSafe(out s.FacilityGanadoWeight);r.ReadValueSafe(out s.ScaleDifficulty);r.ReadValueSafe(out s.Enabled);r.ReadValueSafe(out s.Mobs);
        r.ReadValueSafe(out s.DayCount);r.ReadValueSafe(out s.NightCount);r.ReadValueSafe(out s.MobPercent);r.ReadValueSafe(out s.IndoorSpiderWeight);
        r.ReadValueSafe(out s.SalvadorWeight);r.ReadValueSafe(out s.BellaWeight);r.ReadValueSafe(out s.Health);r.ReadValueSafe(out s.GrabDamage);
        r.ReadValueSafe(out s.AxeDamage);r.ReadValueSafe(out s.Loot);r.ReadValueSafe(out s.ColmillosWeight);r.ReadValueSafe(out s.ColmillosMax);r.ReadValueSafe(out s.RegeneratorWeight);r.ReadValueSafe(out s.RegeneratorMax);r.ReadValueSafe(out s.ArmaduraWeight);r.ReadValueSafe(out s.ArmaduraMax);r.ReadValueSafe(out s.GarradorWeight);r.ReadValueSafe(out s.IronMaidenPercent);return s;}
    }
    internal static class EnemySettings
    {
        /// <summary>
        /// owner is null before Register and after Clear. remote is the last valid host record.
        /// next is the unscaled time before which Tick does nothing.
        /// </summary>
        const string Channel="RE4Enemies.settings.v10";static NetworkManager owner;static EnemyHostSettings remote;static float next;
        public static bool Synchronized=>!owner||owner.IsHost||remote!=null;
        /// <summary>
        /// A client waiting for its first record reads LocalSettings, as do the host and offline
        /// play.
        /// </summary>
        public static EnemyHostSettings Current=>owner&&!owner.IsHost&&remote!=null?remote:Plugin.Instance.LocalSettings;
        public static void Register(NetworkManager network){owner=network;network.CustomMessagingManager.RegisterNamedMessageHandler(Channel,Receive);}
        /// <summary>
        /// Rejects the message unless exactly 80 unread bytes remain, so a record of a different
        /// length never reaches Read.
        /// </summary>
        static void Receive(ulong sender,FastBufferReader reader){if(!owner||owner.IsHost||sender!=0||reader.Length-reader.Position!=80)return;var s=EnemyHostSettings.Read(ref reader);if(s.Valid)remote=s;}
        /// <summary>
        /// Host only. The writer is disposed in finally even if sending throws.
        /// </summary>
        public static void Send(ulong client){if(!owner||!owner.IsHost)return;var s=Plugin.Instance.LocalSettings;var w=new FastBufferWriter(80,Allocator.Temp,-1);try{s.Write(ref w);owner.CustomMessagingManager.SendNamedMessage(Channel,client,w,NetworkDelivery.ReliableSequenced);}finally{w.Dispose();}}
        public static void Tick(){if(!owner||!owner.IsHost||Time.unscaledTime<next)return;next=Time.unscaledTime+1f;
        var s=Plugin.Instance.LocalSettings;string key=string.Join("/",s.GanadoSet,s.FacilityGanadoWeight,s.ScaleDifficulty,s.Enabled,s.Mobs,s.DayCount,s.NightCount,s.MobPercent,s.IndoorSpiderWeight,s.SalvadorWeight,s.BellaWeight,s.Health,s.GrabDamage,s.AxeDamage,s.Loot,s.ColmillosWeight,s.ColmillosMax,s.RegeneratorWeight,s.RegeneratorMax,s.ArmaduraWeight,s.ArmaduraMax,s.GarradorWeight,s.IronMaidenPercent);
        // Unchanged settings are not resent, so a client that joins later gets nothing from this
        // loop until a setting changes. It needs a direct Send call.
        if(key==sent)return;sent=key;foreach(var id in owner.ConnectedClientsIds)if(id!=owner.LocalClientId)Send(id);}
        /// <summary>
        /// Emptying sent makes the first Tick after the next Register broadcast unconditionally.
        /// </summary>
        public static void Clear(){if(owner)owner.CustomMessagingManager?.UnregisterNamedMessageHandler(Channel);owner=null;remote=null;next=0;sent="";}static string sent="";
    }
}
