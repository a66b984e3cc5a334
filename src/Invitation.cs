/*
 * Handles an invitation link. Infos fetches the invitation's JSON from the server and accepts it
 * only when its ok field is true. MettreSousSupervision then asks for confirmation unless silent,
 * enrols the machine through Installation.Enroler and logs each outcome. It returns 0 on success,
 * 1 when the invitation is invalid or unreachable or enrolment fails, and 2 when the user cancels.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace TordaRa
{
    internal static class Invitation
    {
        public static Dictionary<string, object> Infos(string serveur, string code)
        {
            try
            {
                // The URL is the server without trailing slashes followed by /i/<code>.json. Any
                // network, HTTP or parsing error returns null, just like an invitation whose ok is
                // false.
                var req = (HttpWebRequest)WebRequest.Create((serveur ?? "").TrimEnd('/') + "/i/" + code + ".json");
                req.Method = "GET";
                req.Timeout = 15000;
                string t;
                using (var rep = (HttpWebResponse)req.GetResponse())
                using (var lecteur = new System.IO.StreamReader(rep.GetResponseStream(), Encoding.UTF8))
                    t = lecteur.ReadToEnd();
                var js = Json.Lire(t);
                return Json.Booleen(js, "ok") ? js : null;
            }
            catch { return null; }
        }

        public static int MettreSousSupervision(string serveur, string code, bool silencieux)
        {
            var infos = Infos(serveur, code);
            // espace is optional. When it is empty, the dialogs and log lines leave out the name.
            string espace = infos != null ? Json.Chaine(infos, "espace") : "";
            string marque = Marque.Ou("RALRENO Bridge");

            if (infos == null)
            {
                if (!silencieux)
                    MessageBox.Show("Ce lien d'invitation n'est plus valable (expiré ou révoqué). " +
                        "Demandez-en un nouveau à votre prestataire.", marque,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Journal.Ecrire("invitation : lien invalide ou injoignable");
                return 1;
            }

            if (!silencieux)
            {
                string question = "Mettre cet ordinateur sous supervision"
                    + (espace.Length > 0 ? " de « " + espace + " »" : "") + " ?" +
                    "\r\n\r\nIl pourra être dépanné à distance et démarrera automatiquement avec Windows.";
                if (MessageBox.Show(question, marque, MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                    != DialogResult.OK)
                {
                    Journal.Ecrire("invitation : annulée par l'utilisateur");
                    return 2;
                }
            }

            try
            {
                // Only ErreurInstallation is caught here; any other exception reaches the caller.
                Installation.Enroler(serveur, code, "", true, silencieux);
                Journal.Ecrire("invitation : poste mis sous supervision"
                    + (espace.Length > 0 ? " (" + espace + ")" : ""));
                if (!silencieux)
                    MessageBox.Show("C'est fait : cet ordinateur est maintenant supervisé"
                        + (espace.Length > 0 ? " par « " + espace + " »" : "") + ".", marque,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (ErreurInstallation e)
            {
                if (!silencieux)
                    MessageBox.Show(e.Message, marque, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Journal.Ecrire("invitation : échec — " + e.Message);
                return 1;
            }
        }
    }
}
