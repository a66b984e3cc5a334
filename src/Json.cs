using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace TordaRa
{
    /// <summary>
    /// Lecture et écriture JSON sur JavaScriptSerializer. Les accesseurs ne rendent jamais null :
    /// une clé absente donne "", 0 ou false.
    /// </summary>
    internal static class Json
    {
        private static JavaScriptSerializer Serialiseur()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>Objet JSON, ou null quand le texte est une autre valeur. Lève si le texte n'est pas du JSON.</summary>
        public static Dictionary<string, object> Lire(string texte)
        {
            return Serialiseur().DeserializeObject(texte ?? "") as Dictionary<string, object>;
        }

        /// <summary>Tableau JSON, ou null quand le texte est une autre valeur.</summary>
        public static object[] LireTableau(string texte)
        {
            return Serialiseur().DeserializeObject(texte ?? "") as object[];
        }

        /// <summary>
        /// Keys keep their insertion order, so the same object always gives the same text.
        /// </summary>
        public static string Ecrire(object valeur)
        {
            return Serialiseur().Serialize(valeur);
        }

        public static string Chaine(Dictionary<string, object> d, string cle)
        {
            object v;
            if (d == null || !d.TryGetValue(cle, out v) || v == null) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static double Nombre(Dictionary<string, object> d, string cle)
        {
            object v;
            if (d == null || !d.TryGetValue(cle, out v) || v == null) return 0;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        public static bool Booleen(Dictionary<string, object> d, string cle)
        {
            object v;
            return d != null && d.TryGetValue(cle, out v) && v is bool && (bool)v;
        }
    }
}
