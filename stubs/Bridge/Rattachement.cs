// Doublure du serveur Bridge : le rattachement d'un poste à la supervision, tel que SessionOperateur
// le demande (MachinesDisponibles, AjouterMachineAuGroupe, LierPosteSupport). L'état vit en
// mémoire : les groupes statiques ici, les liens dans le parc supervisé lu de support.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Bridge
{
    static class Rattachement
    {
        public static void Mapper(RouteGroupBuilder op, Etat etat)
        {
            // Groupe statique -> noms des machines qui y sont rangées.
            var groupes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            // Les machines supervisées ni liées à un poste Bridge ni rangées dans un groupe, puis
            // « [uuid]MACHINE » pour chaque poste Bridge qu'aucune machine supervisée ne porte.
            op.MapGet("/support/machines", () =>
            {
                lock (etat.Verrou)
                {
                    var supervises = etat.ParcSupport["postes"].AsArray().OfType<JsonObject>().ToList();
                    var liste = new JsonArray();
                    foreach (var p in supervises)
                    {
                        string nom = Outils.Texte(p, "nom");
                        if (Outils.Texte(p, "bridge_numero").Length == 0 && !groupes.Values.Any(g => g.Contains(nom))) liste.Add(nom);
                    }
                    foreach (var b in etat.Postes)
                        if (b.Machine.Length > 0 && !supervises.Any(p => Outils.Texte(p, "bridge_numero") == b.Numero))
                            liste.Add("[" + UuidLocal(b) + "]" + b.Machine);
                    return Results.Json(new JsonObject { ["machines"] = liste });
                }
            });

            // Range une machine dans un groupe statique ; le groupe naît avec sa première machine.
            op.MapPost("/support/groupe", async (HttpContext ctx) =>
            {
                var c = await Outils.Corps(ctx.Request);
                string nom = Outils.Texte(c, "nom"), groupe = Outils.Texte(c, "groupe");
                if (nom.Length == 0 || groupe.Length == 0) return Results.Json(new { erreur = "Nom et groupe requis." }, statusCode: 400);
                lock (etat.Verrou)
                {
                    if (!groupes.TryGetValue(groupe, out var g)) groupes[groupe] = g = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    g.Add(nom);
                    return Results.Json(new { ok = true });
                }
            });

            // La machine supervisée (id_gs, uuid) prend le numéro du poste Bridge de cette machine Windows.
            op.MapPost("/support/lien", async (HttpContext ctx) =>
            {
                var c = await Outils.Corps(ctx.Request);
                lock (etat.Verrou)
                {
                    var p = etat.PosteSupport(c);
                    if (p == null) return Results.Json(new { erreur = "Poste inconnu." }, statusCode: 404);
                    string machine = Outils.Texte(c, "machine");
                    var b = etat.Postes.Find(x => machine.Length > 0 && string.Equals(x.Machine, machine, StringComparison.OrdinalIgnoreCase));
                    if (b == null) return Results.Json(new { erreur = "Aucun poste Bridge sur cette machine." }, statusCode: 404);
                    p["bridge_numero"] = b.Numero;
                    return Results.Json(new { ok = true });
                }
            });
        }

        // L'uuid local d'une machine n'arrive pas jusqu'ici : 32 chiffres hexadécimaux tirés de l'id du poste.
        static string UuidLocal(Poste b) { return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(b.Id))).ToLowerInvariant(); }
    }
}
