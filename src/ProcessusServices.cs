/*
 * Plain data holders for the process and service tools. ResultatOutil pairs a success flag with a
 * message, and its two factories turn a null message into an empty string.
 */
namespace TordaRa
{
    internal sealed class InfoProcessus
    {
        public int Pid;
        public string Nom = "";
        public long MemOctets;
        /// <summary>
        /// Uses the same scale as CalculCpu.Centiemes: 1250 means 12.50 %.
        /// </summary>
        public int CpuCentiemes; // % CPU global machine × 100
    }
    internal sealed class InfoService
    {
        public string Nom = "";
        public string Libelle = "";
        public string Etat = "";     // Running/Stopped/StartPending/...
        public string Demarrage = ""; // Automatic/Manual/Disabled...
    }
    /// <summary>Résultat d'un outil (WMI/CIM ou service) : point d'extension testable.</summary>
    internal sealed class ResultatOutil
    {
        public bool Ok;
        public string Message = "";
        public static ResultatOutil Reussi(string m) { return new ResultatOutil { Ok = true, Message = m ?? "" }; }
        public static ResultatOutil Echec(string m) { return new ResultatOutil { Ok = false, Message = m ?? "" }; }
    }
}
