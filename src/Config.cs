using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TordaRa
{
    /// <summary>
    /// Configuration du poste (config.json dans Journal.Dossier) : serveur, identité du poste en
    /// service et réglages gardés d'un lancement à l'autre.
    /// </summary>
    internal sealed class Config
    {
        public string Serveur = "";
        public string Id = "";
        public string Secret = "";
        public string Nom = "";
        /// <summary>"toujours" : accord demandé à chaque connexion ; "mdp" : voir Relais.</summary>
        public string Consentement = "toujours";
        public bool MajAuto = true;
        /// <summary>Réglages de Relais (ChangerControle, ChangerRedemarrage…).</summary>
        public bool Controle = true, Redemarrage, OutilsAdmin, Rdp = true, Enregistrement;
        /// <summary>Mot de passe fixe : empreinte salée (Relais), jamais le mot de passe en clair ; "" = aucun.</summary>
        public string MdpFixe = "";

        /// <summary>
        /// True once the server has given this post an id and a secret.
        /// </summary>
        public bool Enrole { get { return !string.IsNullOrEmpty(Id) && !string.IsNullOrEmpty(Secret); } }

        static string Chemin { get { return Path.Combine(Journal.Dossier, "config.json"); } }

        /// <summary>
        /// A missing or unreadable file gives the defaults, that is a guest post.
        /// </summary>
        public static Config Charger()
        {
            Config c = new Config();
            try
            {
                if (!File.Exists(Chemin)) return c;
                Dictionary<string, object> d = Json.Lire(File.ReadAllText(Chemin, Encoding.UTF8));
                if (d == null) return c;
                c.Serveur = Json.Chaine(d, "serveur");
                c.Id = Json.Chaine(d, "id");
                c.Secret = Json.Chaine(d, "secret");
                c.Nom = Json.Chaine(d, "nom");
                if (Json.Chaine(d, "consentement").Length > 0) c.Consentement = Json.Chaine(d, "consentement");
                if (d.ContainsKey("majAuto")) c.MajAuto = Json.Booleen(d, "majAuto");
                if (d.ContainsKey("controle")) c.Controle = Json.Booleen(d, "controle");
                c.Redemarrage = Json.Booleen(d, "redemarrage");
                c.OutilsAdmin = Json.Booleen(d, "outilsAdmin");
                if (d.ContainsKey("rdp")) c.Rdp = Json.Booleen(d, "rdp");
                c.Enregistrement = Json.Booleen(d, "enregistrement");
                c.MdpFixe = Json.Chaine(d, "mdpFixe");
            }
            catch (Exception e) { Journal.Ecrire("configuration illisible : " + e.Message); }
            return c;
        }

        public void Enregistrer()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["serveur"] = Serveur;
            d["id"] = Id;
            d["secret"] = Secret;
            d["nom"] = Nom;
            d["consentement"] = Consentement;
            d["majAuto"] = MajAuto;
            d["controle"] = Controle;
            d["redemarrage"] = Redemarrage;
            d["outilsAdmin"] = OutilsAdmin;
            d["rdp"] = Rdp;
            d["enregistrement"] = Enregistrement;
            d["mdpFixe"] = MdpFixe;
            Directory.CreateDirectory(Journal.Dossier);
            File.WriteAllText(Chemin, Json.Ecrire(d), new UTF8Encoding(false));
        }
    }
}
