/*
 * Reads the Windows data behind the inventory: uninstall entries from the registry, hardware facts
 * through WMI and pending updates through the Windows Update COM session. LireDesinstallation
 * walks the Uninstall key in the 64- and 32-bit views of both the machine and the user hives, and
 * returns raw entries for Inventaire.FiltrerLogiciels. LireMateriel and the date fallback hand
 * values to Inventaire's helpers for serial cleaning, RAM rounding and date parsing. Registry and
 * WMI reads turn errors into empty values, whereas RechercherMisesAJour lets COM errors escape to
 * Inventaire.AvecDelai.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace TordaRa
{
    /// <summary>Matériel de la machine (fabricant, modèle, processeur, RAM, OS).</summary>
    internal sealed class Materiel
    {
        /// <summary>
        /// Fields start empty, so a fallback instance carries empty strings, zero and an empty
        /// dictionary rather than nulls.
        /// </summary>
        public string Fabricant = "";
        public string Modele = "";
        public string Serie = "";
        public string Processeur = "";
        public int RamGo;
        public Dictionary<string, object> Windows = new Dictionary<string, object>();
    }

    /// <summary>
    /// Tout ce qui observe la machine : logiciels, matériel, mises à jour.
    /// </summary>
    internal interface ISourceInventaire
    {
        /// <summary>
        /// Collecter calls all three. Only RechercherMisesAJour runs on a separate task under a
        /// timeout.
        /// </summary>
        List<EntreeDesinstallation> LireDesinstallation();
        Materiel LireMateriel();
        ResultatMaj RechercherMisesAJour();
    }

    /// <summary>
    /// Implémentation Windows de l'inventaire et de la santé.
    /// </summary>
    internal sealed class InventairePoste : ISourceInventaire
    {
        /// <summary>
        /// Relative path opened under each hive and view. Each subkey is one uninstall entry.
        /// </summary>
        const string Chemin = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Any value type goes through Convert.ToString, so a DWORD SystemComponent of 1 becomes
        /// "1". A missing value or a read error gives "".
        /// </summary>
        static string Texte(RegistryKey k, string nom)
        {
            try
            {
                object v = k.GetValue(nom);
                return v == null ? "" : Convert.ToString(v);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The same product can appear in several views. FiltrerLogiciels removes the duplicates,
        /// and this reading order decides whose publisher is kept.
        /// </summary>
        public List<EntreeDesinstallation> LireDesinstallation()
        {
            var resultat = new List<EntreeDesinstallation>();
            Lire(resultat, RegistryHive.LocalMachine, RegistryView.Registry64);
            Lire(resultat, RegistryHive.LocalMachine, RegistryView.Registry32);
            Lire(resultat, RegistryHive.CurrentUser, RegistryView.Registry64);
            Lire(resultat, RegistryHive.CurrentUser, RegistryView.Registry32);
            return resultat;
        }

        /// <summary>
        /// Errors are caught at two levels. An unreadable subkey is skipped while the others are
        /// still read, and an unopenable hive or Uninstall key leaves the list unchanged.
        /// </summary>
        static void Lire(List<EntreeDesinstallation> r, RegistryHive ruche, RegistryView vue)
        {
            try
            {
                using (var racine = RegistryKey.OpenBaseKey(ruche, vue))
                using (var cle = racine.OpenSubKey(Chemin))
                {
                    // OpenSubKey gives null when the path is absent in this hive and view.
                    if (cle == null) return;
                    foreach (string nomCle in cle.GetSubKeyNames())
                    {
                        try
                        {
                            using (var k = cle.OpenSubKey(nomCle))
                            {
                                if (k == null) continue;
                                var e = new EntreeDesinstallation
                                {
                                    NomCle = nomCle,
                                    Nom = Texte(k, "DisplayName"),
                                    Version = Texte(k, "DisplayVersion"),
                                    Editeur = Texte(k, "Publisher"),
                                    ParentKeyName = Texte(k, "ParentKeyName"),
                                    ReleaseType = Texte(k, "ReleaseType"),
                                    SystemComponent = Texte(k, "SystemComponent") == "1",
                                };
                                r.Add(e);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first non-null value of the property among the results, or "" when there is
        /// none or the query fails.
        /// </summary>
        static string Wmi(string requete, string propriete)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(requete))
                {
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        object v = o[propriete];
                        if (v != null) return Convert.ToString(v);
                    }
                }
            }
            catch { }
            return "";
        }

        public Materiel LireMateriel()
        {
            var m = new Materiel();
            m.Fabricant = Wmi("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer").Trim();
            m.Modele = Wmi("SELECT Model FROM Win32_ComputerSystem", "Model").Trim();
            // The serial is not trimmed here because NettoyerSerie's sanitising already drops
            // surrounding whitespace.
            m.Serie = Inventaire.NettoyerSerie(Wmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"));
            m.Processeur = Wmi("SELECT Name FROM Win32_Processor", "Name").Trim();
            double mem;
            // When parsing fails, TryParse leaves mem at 0, which RamGo turns into 0.
            double.TryParse(Wmi("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory"),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out mem);
            m.RamGo = Inventaire.RamGo(mem);
            m.Windows = Sante.Windows();
            return m;
        }

        public ResultatMaj RechercherMisesAJour()
        {
            // The COM class is looked up by ProgID. The exception thrown when it is absent becomes
            // a null result in AvecDelai.
            Type tSession = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (tSession == null) throw new InvalidOperationException("Windows Update indisponible");
            dynamic session = Activator.CreateInstance(tSession);
            dynamic chercheur = session.CreateUpdateSearcher();
            // Counts updates that are neither installed nor hidden. The same searcher then
            // supplies the history for the last installed date.
            dynamic recherche = chercheur.Search("IsInstalled=0 and IsHidden=0");
            var r = new ResultatMaj { EnAttente = (int)recherche.Updates.Count };
            r.DerniereInstallee = DerniereInstallee(chercheur);
            return r;
        }

        /// <summary>
        /// Date du dernier correctif Windows installé. En priorité l'historique
        /// de l'agent Windows Update, sinon Win32_QuickFixEngineering.
        /// </summary>
        static string DerniereInstallee(dynamic chercheur)
        {
            // Keeps the latest date among history entries with Operation 1, ResultCode 2 and a
            // year of at least 1990. If none qualifies or a COM call fails, it falls back to WMI.
            DateTime? meilleure = null;

            // On se limite aux cent dernières entrées pour rester léger.
            try
            {
                int total = (int)chercheur.GetTotalHistoryCount();
                if (total > 0)
                {
                    // Asks for at most 100 entries starting at index 0.
                    dynamic histo = chercheur.QueryHistory(0, Math.Min(total, 100));
                    int n = (int)histo.Count;
                    for (int i = 0; i < n; i++)
                    {
                        dynamic entree = histo[i];
                        if ((int)entree.Operation != 1) continue;   // 1 = installation, pas désinstallation
                        int code = (int)entree.ResultCode;
                        if (code != 2) continue;

                        DateTime d = (DateTime)entree.Date;
                        if (d.Year < 1990) continue;
                        if (meilleure == null || d > meilleure.Value) meilleure = d;
                    }
                }
            }
            catch { }

            // The history date goes through ToLocalTime before only its day is kept.
            if (meilleure != null)
                return meilleure.Value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // Repli : Win32_QuickFixEngineering.
            string plusRecente = "";
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT InstalledOn FROM Win32_QuickFixEngineering"))
                {
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        // DateIso normalises the varied InstalledOn texts to yyyy-MM-dd, so an
                        // ordinal comparison orders them by date. Unreadable values give "" and
                        // are skipped.
                        string d = Inventaire.DateIso(Convert.ToString(o["InstalledOn"]), null);
                        if (d.Length > 0 && String.CompareOrdinal(d, plusRecente) > 0)
                            plusRecente = d;
                    }
                }
            }
            catch { }
            // Empty when neither source gave a usable date. Corps then leaves derniereInstallee
            // out.
            return plusRecente;
        }
    }
}
