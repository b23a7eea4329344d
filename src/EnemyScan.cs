/*
 * Adds and updates the scan node on an enemy. It is a trigger-sphere child with ScanNodeProperties
 * whose header, subtext and height follow the enemy's pool, faction and current Plaga form.
 * Present can be called repeatedly: it always toggles the collider by death state but rewrites the
 * text only when the form changes. SetIronMaiden forces a rewrite by resetting the cached form.
 */
using UnityEngine;
namespace RE4Ganados;
public sealed class EnemyScan
{
    readonly ScanNodeProperties node;
    readonly SphereCollider collider;
    readonly GanadoPool pool;
    readonly GanadoFaction faction;
    bool iron;

    public void SetIronMaiden(bool value)
    {
        if (iron == value)
        {
            return;
        }
        iron = value;
        // Resetting previous to Mantis makes the following Present(None) see a change, so the
        // header is rewritten with the new iron flag.
        previous = PlagaForm.Mantis;
        Present(PlagaForm.None, false);
    }

    /// <summary>
    /// Starting at Mantis makes the constructor's Present call, with Crawler or None, always write
    /// the text.
    /// </summary>
    PlagaForm previous = PlagaForm.Mantis;

    public EnemyScan(GanadoEnemy enemy)
    {
        pool = enemy.Pool;
        faction = enemy.Faction;
        var child = new GameObject("RE4 enemy scan node") { layer = 22 };
        child.transform.SetParent(enemy.transform, false);
        collider = child.AddComponent<SphereCollider>();
        collider.radius = .45f;
        collider.isTrigger = true;
        node = child.AddComponent<ScanNodeProperties>();
        node.nodeType = 1;
        node.creatureScanID = -1;
        node.minRange = 0;
        node.maxRange = 30;
        node.requiresLineOfSight = true;
        node.scrapValue = 0;
        Present(SpawnRules.Crawler(enemy.Pool) ? PlagaForm.Crawler : PlagaForm.None, false);
    }

    public void Present(PlagaForm form, bool dead)
    {
        // The collider follows the death state before the unchanged-form return, so death hides
        // the node even without a form change.
        collider.enabled = !dead;
        if (previous == form)
        {
            return;
        }
        previous = form;
        node.headerText = form switch
        {
            PlagaForm.Blade => "Ganado (Blade Plaga)",
            PlagaForm.Biter => "Ganado (Head Biter Plaga)",
            PlagaForm.Spider => "Ganado (Spider Plaga)",
            PlagaForm.Crawler => "Spider Plaga",
            _ => "Ganado"
        };
        // Only the header is replaced here; subtext and height still come from form and faction
        // below, unless one of the later pool branches applies.
        if (ChainsawRules.IsChainsaw(pool))
        {
            node.headerText = pool == GanadoPool.Salvador ? "Dr. Salvador" : "Bella Sister";
        }
        // Each of these pool branches sets fixed text and height and returns, so the Plaga form
        // never shows for them.
        if (pool == GanadoPool.Garrador)
        {
            node.headerText = "Garrador";
            node.subText = "Tracks movement by sound";
            node.transform.localPosition = Vector3.up * 1.65f;
            return;
        }
        if (IndoorRules.Pool(pool))
        {
            // Regenerator reads Iron Maiden when the iron flag is set; any other indoor pool reads
            // Armadura.
            node.headerText = pool == GanadoPool.Regenerator
                ? iron ? "Iron Maiden" : "Regenerator" : "Armadura";
            node.subText = pool == GanadoPool.Regenerator
                ? "Regenerating parasite host" : "Living armor";
            node.transform.localPosition = Vector3.up * 1.7f;
            return;
        }
        if (pool == GanadoPool.Colmillos)
        {
            node.headerText = "Colmillos";
            node.subText = "Hostile parasite-infected canine";
            node.transform.localPosition = Vector3.up * .75f;
            return;
        }
        // Subtext priority is crawler, then exposed parasite, then faction: Zealot, Soldier, and
        // otherwise villager. Height follows the same order: .35 for a crawler, 1.9 when exposed,
        // 1.4 otherwise.
        node.subText = form == PlagaForm.Crawler ? "Independent parasite"
            : PlagaRules.Exposed(form) ? "Exposed parasite" : faction == GanadoFaction.Zealot ? "Hostile zealot" : faction == GanadoFaction.Soldier ? "Hostile soldier" : "Hostile villager";
        node.transform.localPosition = Vector3.up * (form == PlagaForm.Crawler ? .35f
            : PlagaRules.Exposed(form) ? 1.9f : 1.4f);
    }
}
