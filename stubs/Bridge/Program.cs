// Doublure du serveur Bridge : elle tient sa place sur cette machine, en boucle locale, pour que le
// code du projet tourne. Ce n'est pas le serveur Bridge. Tout est servi sous /postes ; l'état vit en
// mémoire (un compte opérateur lu dans reglages.json, le parc supervisé lu dans support.json).
//   dotnet run --project stubs/Bridge -- --urls http://127.0.0.1:PORT [--reglages FICHIER]
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Bridge;

// Imitates the Bridge server as an ASP.NET Core minimal API under /postes, keeping all state in
// one in-memory Etat object that the handlers lock through Verrou before touching it. Operator
// login checks the credentials from reglages.json. If a 2FA code is configured, login first issues
// a challenge with three tries; otherwise it sets a session cookie, which an endpoint filter
// requires on the /op routes. Enrolment tokens and invitation codes create Poste entries. Support
// routes edit the support.json tree in place, /test routes set the licence, versions and files,
// and WebSocket traffic goes to Liaisons.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
string cheminReglages = builder.Configuration["reglages"] ?? Path.Combine(AppContext.BaseDirectory, "reglages.json");
var etat = new Etat(
    JsonNode.Parse(File.ReadAllText(cheminReglages)).AsObject(),
    JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "support.json"))).AsObject());
app.UseWebSockets();
var g = app.MapGroup("/postes");

// La console web n'existe pas ici : une ligne le dit à qui l'ouvre.
g.MapGet("/", () => Results.Text("Doublure du serveur Bridge : pas de console web ici.\n"));

// --- Compte opérateur ---------------------------------------------------

g.MapPost("/op/login", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    lock (etat.Verrou)
    {
        if (!string.Equals(Outils.Texte(c, "login"), etat.Login, StringComparison.OrdinalIgnoreCase)
            || Outils.Texte(c, "passe") != etat.Passe)
            return Results.Json(new { error = "IDENTIFIANTS" }, statusCode: 401);
        if (etat.Code2fa.Length > 0)
        {
            // Le code est à saisir ensuite, avec ce défi ; trois essais.
            string defi = "bdf_" + Outils.Jeton(16);
            etat.Defis[defi] = 3;
            int a = etat.Login.IndexOf('@');
            string masque = a > 1 ? etat.Login.Substring(0, 1) + "***" + etat.Login.Substring(a) : "***";
            return Results.Json(new { etape = "2fa", challenge = defi, emailMasque = masque });
        }
        return etat.OuvrirSession(ctx);
    }
});

g.MapPost("/op/2fa", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    string defi = Outils.Texte(c, "challenge");
    lock (etat.Verrou)
    {
        if (!etat.Defis.TryGetValue(defi, out int restants))
            return Results.Json(new { tentativesRestantes = 0 }, statusCode: 401);
        if (Outils.Texte(c, "code") != etat.Code2fa)
        {
            restants--;
            if (restants > 0) etat.Defis[defi] = restants; else etat.Defis.Remove(defi);
            // Le dernier essai manqué clôt le défi : tout est à recommencer depuis l'identifiant.
            if (restants == 0) return Results.Json(new { error = "TROP_DE_TENTATIVES" }, statusCode: 429);
            return Results.Json(new { tentativesRestantes = restants }, statusCode: 401);
        }
        etat.Defis.Remove(defi);
        return etat.OuvrirSession(ctx);
    }
});

g.MapPost("/op/2fa-renvoi", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    lock (etat.Verrou)
        return etat.Defis.ContainsKey(Outils.Texte(c, "challenge")) ? Results.Json(new { ok = true }) : Results.StatusCode(401);
});

g.MapGet("/op/modes", () => Results.Json(new { compteBridge = true }));

g.MapPost("/op/logout", (HttpContext ctx) =>
{
    lock (etat.Verrou) etat.Sessions.Remove(ctx.Request.Cookies["jalrodex_op"] ?? "");
    ctx.Response.Cookies.Delete("jalrodex_op", new CookieOptions { Path = "/" });
    return Results.Json(new { ok = true });
});

// Les appels suivants demandent la session : 401 sans elle.
var op = g.MapGroup("/op").AddEndpointFilter(async (fc, suite) =>
{
    bool ouverte;
    lock (etat.Verrou) ouverte = etat.Sessions.Contains(fc.HttpContext.Request.Cookies["jalrodex_op"] ?? "");
    return ouverte ? await suite(fc) : Results.Json(new { error = "SESSION" }, statusCode: 401);
});

op.MapGet("/moi", () =>
{
    lock (etat.Verrou)
        return Results.Json(new
        {
            email = etat.Login,
            profil = new { bridge = true, support = etat.Support },
            support = new { disponible = etat.Support },
            licence = etat.Licence()
        });
});

op.MapGet("/enrolement", () =>
{
    lock (etat.Verrou)
    {
        string jeton = Outils.Jeton(16);
        etat.JetonsEnrolement.Add(jeton);
        return Results.Json(new { jeton });
    }
});

op.MapPost("/enrolements", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    lock (etat.Verrou)
    {
        // Le code sert de jeton d'enrôlement à chaque poste qui suit le lien.
        string code = Outils.Jeton(16);
        var inv = new Invitation { Dossier = Outils.Texte(c, "dossier").Trim(), Espace = Outils.Texte(c, "espace").Trim() };
        if (inv.Espace.Length == 0) inv.Espace = etat.Espace;
        etat.Invitations[code] = inv;
        return Results.Json(new { lien = Outils.Base(ctx) + "/i/" + code, invitation = new { code, espace = inv.Espace, dossier = inv.Dossier } },
            statusCode: 201);
    }
});

op.MapGet("/postes", () =>
{
    lock (etat.Verrou)
    {
        string derniere = etat.Versions.TryGetValue("agent", out var v) ? Outils.Texte(v, "version") : "";
        var liste = new List<object>();
        foreach (var p in etat.Postes)
            liste.Add(new
            {
                id = p.Id, nom = p.Nom, numero = p.Numero, type = "windows", client = p.Client, os = p.Os,
                version = p.Version, enLigne = p.Lien != null, favori = p.Favori,
                spectateurs = p.Lien != null ? p.Lien.Canaux.Count : 0, derniere,
                majDisponible = Outils.PlusRecente(derniere, p.Version), vuLe = p.VuLe.ToString("o"), notes = p.Notes,
                machine = p.Machine, supervise = p.Supervise, espaceSupervise = p.Supervise ? 1 : 0
            });
        return Results.Json(liste);
    }
});

op.MapMethods("/postes/{id}", new[] { "PATCH" }, async (string id, HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    lock (etat.Verrou)
    {
        var p = etat.Postes.Find(x => x.Id == id);
        if (p == null) return Results.Json(new { erreur = "Poste inconnu." }, statusCode: 404);
        if (c.ContainsKey("client")) p.Client = Outils.Texte(c, "client").Trim();
        if (Outils.Texte(c, "nom").Trim().Length > 0) p.Nom = Outils.Texte(c, "nom").Trim();
        if (c.ContainsKey("notes")) p.Notes = Outils.Texte(c, "notes");
        return Results.Json(new { ok = true });
    }
});

op.MapDelete("/postes/{id}", (string id) =>
{
    lock (etat.Verrou)
    {
        var p = etat.Postes.Find(x => x.Id == id);
        if (p == null) return Results.Json(new { erreur = "Poste inconnu." }, statusCode: 404);
        etat.Postes.Remove(p);
        // Sa liaison tombe : l'agent qui revient avec cet id est refusé.
        if (p.Lien != null) p.Lien.Prise.Fermer();
        return Results.Json(new { ok = true });
    }
});

op.MapPut("/favoris/{id}", (string id) => etat.Favori(id, true));
op.MapDelete("/favoris/{id}", (string id) => etat.Favori(id, false));

op.MapGet("/dossiers", () => { lock (etat.Verrou) return Results.Json(etat.Dossiers()); });

op.MapPost("/dossiers", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    // « A//B/ » devient « A/B ».
    string chemin = string.Join("/", Outils.Texte(c, "chemin").Split('/').Select(s => s.Trim()).Where(s => s.Length > 0));
    if (chemin.Length == 0) return Results.Json(new { erreur = "Chemin vide." }, statusCode: 400);
    lock (etat.Verrou)
    {
        var liste = Outils.Texte(c, "scope") == "support" ? etat.DossiersSupport : etat.DossiersPerso;
        if (!liste.Contains(chemin)) liste.Add(chemin);
        return Results.Json(etat.Dossiers());
    }
});

op.MapPost("/connexion-rapide", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    string numero = Outils.Texte(c, "numero").Trim();
    lock (etat.Verrou)
    {
        var p = etat.Postes.Find(x => x.Numero == numero);
        if (p != null)
        {
            // Le ticket joint ce poste au nom du compte, sans mot de passe (vérifié ici, pas par l'agent).
            string ticket = Outils.Jeton(16);
            etat.Tickets[ticket] = new Ticket { Genre = "compte", PosteId = p.Id, Nom = etat.Login };
            return Results.Json(new { type = "poste", id = p.Id, nom = p.Nom, ticket });
        }
        if (etat.Codes.TryGetValue(numero, out var lien))
            return Results.Json(new { type = "code", id = "", nom = lien.Nom });
        return Results.Json(new { erreur = "Aucun poste ne porte ce numéro." }, statusCode: 404);
    }
});

op.MapGet("/rdp", () =>
{
    lock (etat.Verrou) return Results.Json(new { connexions = etat.Rdp.Select(r => r.DeepClone()).ToList() });
});

op.MapPost("/rdp", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    lock (etat.Verrou)
    {
        int id = (int)Outils.Nombre(c, "id");
        var existante = etat.Rdp.Find(r => Outils.Nombre(r, "id") == id && id > 0);
        if (existante == null) id = ++etat.DernierRdp;
        var e = new JsonObject
        {
            ["id"] = id, ["label"] = Outils.Texte(c, "label"), ["hote"] = Outils.Texte(c, "hote"),
            ["port"] = (int)Outils.Nombre(c, "port"), ["bridge"] = Outils.Texte(c, "bridge"),
            ["utilisateur"] = Outils.Texte(c, "utilisateur"), ["domaine"] = Outils.Texte(c, "domaine")
        };
        if (existante != null) etat.Rdp[etat.Rdp.IndexOf(existante)] = e; else etat.Rdp.Add(e);
        return Results.Json(e.DeepClone());
    }
});

op.MapPost("/rdp/supprimer", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    lock (etat.Verrou)
        return etat.Rdp.RemoveAll(r => Outils.Nombre(r, "id") == Outils.Nombre(c, "id")) > 0
            ? Results.Json(new { ok = true }) : Results.Json(new { erreur = "Connexion inconnue." }, statusCode: 404);
});

// --- Parc supervisé (support.json) ----------------------------------------

op.MapGet("/support/postes", () => { lock (etat.Verrou) return Results.Json(new JsonObject { ["postes"] = etat.ParcSupport["postes"].DeepClone() }); });
op.MapGet("/support/clients", () => { lock (etat.Verrou) return Results.Json(new JsonObject { ["clients"] = etat.ParcSupport["clients"].DeepClone() }); });
op.MapGet("/support/taches", () => { lock (etat.Verrou) return Results.Json(new JsonObject { ["taches"] = etat.ParcSupport["taches"].DeepClone() }); });

op.MapPost("/support/poste", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    lock (etat.Verrou)
    {
        var p = etat.PosteSupport(c);
        if (p == null) return Results.Json(new { erreur = "Poste inconnu." }, statusCode: 404);
        p["bridge_numero"] = Outils.Texte(c, "bridge_numero");
        p["affecte_a"] = Outils.Texte(c, "affecte_a");
        return Results.Json(new { ok = true });
    }
});

op.MapPost("/support/poste-nom", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    lock (etat.Verrou)
    {
        var p = etat.PosteSupport(c);
        if (p == null) return Results.Json(new { erreur = "Poste inconnu." }, statusCode: 404);
        p["nom_perso"] = Outils.Texte(c, "nom").Trim();
        return Results.Json(new { ok = true });
    }
});

op.MapPost("/support/ticket", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    string titre = Outils.Texte(c, "titre").Trim();
    if (titre.Length == 0) return Results.Json(new { erreur = "Le titre du ticket est vide." }, statusCode: 400);
    lock (etat.Verrou)
    {
        long idClient = Outils.Nombre(c, "id_client");
        var client = etat.ParcSupport["clients"].AsArray().OfType<JsonObject>()
            .FirstOrDefault(x => Outils.Nombre(x, "id_gs") == Outils.Nombre(c, "id_gs") && Outils.Nombre(x, "id_client") == idClient);
        if (client == null) return Results.Json(new { erreur = "Client inconnu." }, statusCode: 404);
        var taches = etat.ParcSupport["taches"].AsArray();
        long id = taches.OfType<JsonObject>().Select(t => Outils.Nombre(t, "id")).DefaultIfEmpty(0).Max() + 1;
        string urgence = Outils.Texte(c, "urgence");
        taches.Add(new JsonObject
        {
            ["id"] = id, ["id_gs"] = Outils.Nombre(c, "id_gs"), ["tenant"] = Outils.Texte(client, "tenant"), ["titre"] = titre,
            ["categorie"] = "", ["client"] = new JsonObject { ["id"] = idClient, ["nom"] = Outils.Texte(client, "nom") },
            ["etat"] = new JsonObject { ["cle"] = "nouveau", ["libelle"] = "Nouveau" },
            ["priorite"] = urgence == "urgente" ? 1 : urgence == "haute" ? 2 : 3, ["urgence"] = urgence.Length > 0 ? urgence : "normale",
            ["date"] = DateTime.Now.ToString("s"), ["a_moi"] = true, ["msg_nouveau"] = false, ["message"] = Outils.Texte(c, "message")
        });
        return Results.Json(new { ok = true, id });
    }
});
Rattachement.Mapper(op, etat);   // machines, groupes statiques et liens (Rattachement.cs)

// --- Assistant IA : la réponse reprend la question ; le quota est compté ---

op.MapGet("/ia", () => { lock (etat.Verrou) return Results.Json(new { disponible = etat.Ia, espace = etat.Ia ? etat.Espace : "" }); });

op.MapPost("/ia/modeles", () =>
{
    lock (etat.Verrou)
        return etat.Ia ? Results.Json(new { local = false }) : Results.Json(new { erreur = "Assistant non activé." }, statusCode: 409);
});

op.MapPost("/ia/chat", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    string q = Outils.Texte(c, "q").Trim();
    if (q.Length == 0 || q.Length > 2000) return Results.Json(new { erreur = "La question doit compter de 1 à 2000 caractères." }, statusCode: 400);
    lock (etat.Verrou)
    {
        if (!etat.Ia) return Results.Json(new { erreur = "Assistant non activé." }, statusCode: 409);
        if (etat.QuestionsPosees >= etat.QuotaIa)
            return Results.Json(new { success = false, erreur = "Quota de questions atteint.", quota = new { illimite = false, limite = etat.QuotaIa, reste = 0 } });
        etat.QuestionsPosees++;
        long conv = Outils.Nombre(c, "id_conversation");
        if (conv <= 0 || conv > etat.DerniereConversation) conv = ++etat.DerniereConversation;
        string debut = q.Length > 120 ? q.Substring(0, 120) + "…" : q;
        string texte = "Question n° " + etat.QuestionsPosees + " (" + q.Length + " caractères) : « " + debut + " ». "
            + "La doublure du serveur Bridge n'a pas d'assistant : elle renvoie la question telle qu'elle l'a reçue.";
        return Results.Json(new
        {
            success = true, texte, id_conversation = conv, propositions = 0, mock = true, local = "",
            alertes = new string[0], quota = new { illimite = false, limite = etat.QuotaIa, reste = etat.QuotaIa - etat.QuestionsPosees }
        });
    }
});

// --- Public : invitations, enrôlement, mises à jour ------------------------

g.MapGet("/i/{code}.json", (string code) =>
{
    lock (etat.Verrou)
        return etat.Invitations.TryGetValue(code, out var inv)
            ? Results.Json(new { ok = true, espace = inv.Espace, dossier = inv.Dossier })
            : Results.Json(new { ok = false }, statusCode: 404);
});

g.MapPost("/enroll", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    string jeton = Outils.Texte(c, "token").Trim();
    lock (etat.Verrou)
    {
        // Un jeton d'enrôlement sert une fois ; un code d'invitation sert à chaque poste invité.
        etat.Invitations.TryGetValue(jeton, out var inv);
        if (inv == null && !etat.JetonsEnrolement.Remove(jeton))
            return Results.Json(new { erreur = "Jeton d'enrôlement refusé." }, statusCode: 403);
        var p = new Poste
        {
            Id = "p" + Outils.Jeton(6), Secret = Outils.Jeton(24), Numero = etat.NouveauNumero(),
            Nom = Outils.Texte(c, "nom").Trim(), Machine = Outils.Texte(c, "machine"), Os = Outils.NomOs(c["os"]),
            Version = Outils.Texte(c, "version"), Client = inv != null ? inv.Dossier : "", Supervise = inv != null, VuLe = DateTime.UtcNow
        };
        if (p.Nom.Length == 0) p.Nom = p.Machine;
        etat.Postes.Add(p);
        return Results.Json(new { id = p.Id, secret = p.Secret, numero = p.Numero });
    }
});

g.MapGet("/dl/version.json", () =>
{
    lock (etat.Verrou)
    {
        var o = new JsonObject();
        foreach (var kv in etat.Versions) o[kv.Key] = kv.Value.DeepClone();
        return Results.Json(o);
    }
});

g.MapGet("/dl/{fichier}", (string fichier) =>
{
    lock (etat.Verrou)
        return etat.Fichiers.TryGetValue(fichier, out var octets) ? Results.Bytes(octets, "application/octet-stream") : Results.NotFound();
});

// --- WebSockets : l'agent, la visionneuse, le tunnel RDP (Liaisons.cs) -----

g.Map("/ws/agent", (HttpContext ctx) => Liaisons.Agent(ctx, etat));
g.Map("/ws/viewer", (HttpContext ctx) => Liaisons.Visionneuse(ctx, etat));
g.Map("/ws/tunnel", (HttpContext ctx) => Liaisons.Tunnel(ctx, etat));

// --- Réservé aux tests : seuls ces appels changent la licence ou proposent une version ---

g.MapPost("/test/licence", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    lock (etat.Verrou) etat.Payant = Outils.Vrai(c, "payant");
    return Results.Json(new { payant = Outils.Vrai(c, "payant") });
});

g.MapPost("/test/version", async (HttpContext ctx) =>
{
    var c = await Outils.Corps(ctx.Request);
    lock (etat.Verrou)
        etat.Versions[Outils.Texte(c, "produit")] = new JsonObject
        {
            ["version"] = Outils.Texte(c, "version"), ["sha256"] = Outils.Texte(c, "sha256"),
            ["url"] = Outils.Texte(c, "url"), ["signature"] = Outils.Texte(c, "signature")
        };
    return Results.Json(new { ok = true });
});

g.MapPost("/test/fichier/{nom}", async (string nom, HttpContext ctx) =>
{
    var m = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(m);
    lock (etat.Verrou) etat.Fichiers[nom] = m.ToArray();
    return Results.Json(new { ok = true, url = "/postes/dl/" + nom });
});

g.MapGet("/test/inventaires", () =>
{
    lock (etat.Verrou)
    {
        var o = new JsonObject();
        foreach (var kv in etat.Inventaires) o[kv.Key] = new JsonObject { ["nombre"] = kv.Value.Nombre, ["empreinte"] = kv.Value.Empreinte };
        return Results.Json(o);
    }
});

app.Run();

namespace Bridge
{
    sealed class Poste
    {
        public string Id = "", Secret = "", Numero = "", Nom = "", Machine = "", Os = "", Version = "", Client = "", Notes = "";
        public bool Favori, Supervise;
        public DateTime VuLe;
        public LienAgent Lien;       // la liaison de l'agent, quand il est en ligne
    }

    sealed class Invitation { public string Dossier = "", Espace = ""; }

    /// <summary>Ticket de jonction : « compte » (connexion-rapide) ou « reprise » (donné avec ok).</summary>
    sealed class Ticket
    {
        public string Genre = "", PosteId = "", Nom = "", Precedent = "";
        public LienAgent Lien;       // agent invité visé par une reprise (il n'a pas de poste)
    }

    sealed class Inventaire { public int Nombre; public string Empreinte = ""; }

    /// <summary>Tout l'état de la doublure ; chaque accès tient Verrou.</summary>
    sealed class Etat
    {
        public readonly object Verrou = new object();
        public readonly string Login, Passe, Code2fa, Espace;
        public readonly bool Support, Ia;
        public readonly int QuotaIa;
        public readonly JsonObject Marque;
        public readonly JsonObject ParcSupport;
        public bool Payant;
        public int QuestionsPosees;
        public long DerniereConversation;
        public int DernierRdp;
        public int DernierCanal;
        public readonly HashSet<string> Sessions = new HashSet<string>();
        public readonly Dictionary<string, int> Defis = new Dictionary<string, int>();
        public readonly HashSet<string> JetonsEnrolement = new HashSet<string>();
        public readonly Dictionary<string, Invitation> Invitations = new Dictionary<string, Invitation>();
        public readonly List<Poste> Postes = new List<Poste>();
        public readonly List<string> DossiersPerso = new List<string>(), DossiersSupport = new List<string>();
        public readonly List<JsonObject> Rdp = new List<JsonObject>();
        public readonly Dictionary<string, Ticket> Tickets = new Dictionary<string, Ticket>();
        /// <summary>Codes d'invité (sans fin) qui joignent un agent en ligne.</summary>
        public readonly Dictionary<string, LienAgent> Codes = new Dictionary<string, LienAgent>();
        /// <summary>Codes d'assistance, jusqu'à leur expiration.</summary>
        public readonly Dictionary<string, (LienAgent Lien, DateTime Fin)> CodesAssistance = new Dictionary<string, (LienAgent, DateTime)>();
        public readonly HashSet<string> JetonsRdp = new HashSet<string>();
        public readonly Dictionary<string, (Prise Premiere, TaskCompletionSource<Prise> Seconde)> TunnelsEnAttente = new Dictionary<string, (Prise, TaskCompletionSource<Prise>)>();
        public readonly Dictionary<string, JsonObject> Versions = new Dictionary<string, JsonObject>();
        public readonly Dictionary<string, byte[]> Fichiers = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, Inventaire> Inventaires = new Dictionary<string, Inventaire>();

        public Etat(JsonObject reglages, JsonObject support)
        {
            Login = Outils.Texte(reglages, "login");
            Passe = Outils.Texte(reglages, "passe");
            Code2fa = Outils.Texte(reglages, "code2fa");
            Espace = Outils.Texte(reglages, "espace");
            Support = Outils.Vrai(reglages, "support");
            Ia = Outils.Vrai(reglages, "ia");
            QuotaIa = (int)Outils.Nombre(reglages, "quotaIa");
            Marque = reglages["marque"] as JsonObject;
            ParcSupport = support;
        }

        public IResult OuvrirSession(HttpContext ctx)
        {
            string jeton = Outils.Jeton(24);
            Sessions.Add(jeton);
            ctx.Response.Cookies.Append("jalrodex_op", jeton, new CookieOptions { Path = "/", HttpOnly = true, SameSite = SameSiteMode.Lax });
            return Results.Json(new { ok = true, user = new { email = Login } });
        }

        /// <summary>La licence du compte : non payée tant qu'un test ne l'a pas dit (POST /test/licence).</summary>
        public object Licence()
        {
            return Payant
                ? (object)new { formule = "pro", etatEffectif = "active", etat = "active", suspendue = false, joursRestants = 365,
                    limites = new { appareils = (int?)null, techniciens = 5, connexionsSimultanees = 3 },
                    usage = new { appareils = Postes.Count, techniciens = 1 } }
                : new { formule = "", etatEffectif = "non_payee", etat = "non_payee", suspendue = false, joursRestants = 0,
                    limites = new { appareils = 3, techniciens = 1, connexionsSimultanees = 1 },
                    usage = new { appareils = Postes.Count, techniciens = 1 } };
        }

        public object Dossiers() { return new { perso = DossiersPerso.ToArray(), support = DossiersSupport.ToArray() }; }

        public IResult Favori(string id, bool actif)
        {
            lock (Verrou)
            {
                var p = Postes.Find(x => x.Id == id);
                if (p == null) return Results.Json(new { erreur = "Poste inconnu." }, statusCode: 404);
                p.Favori = actif;
                return Results.Json(new { ok = true });
            }
        }

        public JsonObject PosteSupport(JsonObject c)
        {
            string uuid = Outils.Texte(c, "uuid");
            return ParcSupport["postes"].AsArray().OfType<JsonObject>()
                .FirstOrDefault(p => uuid.Length > 0 && Outils.Nombre(p, "id_gs") == Outils.Nombre(c, "id_gs") && Outils.Texte(p, "uuid") == uuid);
        }

        /// <summary>Neuf chiffres que ne porte encore aucun poste ni code.</summary>
        public string NouveauNumero()
        {
            while (true)
            {
                string n = RandomNumberGenerator.GetInt32(100000000, 1000000000).ToString();
                if (!Codes.ContainsKey(n) && !CodesAssistance.ContainsKey(n) && !Postes.Exists(p => p.Numero == n)) return n;
            }
        }
    }

    static class Outils
    {
        public static async Task<JsonObject> Corps(HttpRequest r)
        {
            try { return JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
            catch { return new JsonObject(); }
        }

        public static string Texte(JsonObject o, string cle)
        {
            if (o == null || !(o[cle] is JsonValue v)) return "";
            return v.TryGetValue(out string s) ? s : v.ToJsonString();
        }

        public static long Nombre(JsonObject o, string cle)
        {
            if (o == null || !(o[cle] is JsonValue v)) return 0;
            if (v.TryGetValue(out long n)) return n;
            if (v.TryGetValue(out double d)) return (long)d;
            return long.TryParse(Texte(o, cle), out n) ? n : 0;
        }

        public static bool Vrai(JsonObject o, string cle)
        {
            return o != null && o[cle] is JsonValue v && v.TryGetValue(out bool b) && b;
        }

        /// <summary>L'os de l'enrôlement et du bonjour est un objet {nom, version, architecture} : son nom.</summary>
        public static string NomOs(JsonNode os)
        {
            return os is JsonObject o ? Texte(o, "nom") : os is JsonValue v && v.TryGetValue(out string s) ? s : "";
        }

        public static string Jeton(int octets) { return Convert.ToHexString(RandomNumberGenerator.GetBytes(octets)).ToLowerInvariant(); }

        public static string Base(HttpContext ctx) { return ctx.Request.Scheme + "://" + ctx.Request.Host + "/postes"; }

        public static bool PlusRecente(string proposee, string courante)
        {
            return Version.TryParse(proposee, out var a) && Version.TryParse(courante, out var b) && a > b;
        }
    }
}
