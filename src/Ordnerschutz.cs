using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WinTorravo
{
    /// <summary>
    /// Der Datenordner gehört den Administratoren: SYSTEM und Administratoren dürfen alles,
    /// Benutzer lesen, geerbte Regeln gelten nicht. So kann kein Benutzer die Konfiguration
    /// des Dienstes unterschieben.
    /// </summary>
    internal static class Ordnerschutz
    {
        public static readonly SecurityIdentifier ADMINS = new SecurityIdentifier("S-1-5-32-544");
        private static readonly SecurityIdentifier SYSTEM = new SecurityIdentifier("S-1-5-18");
        private static readonly SecurityIdentifier BENUTZER = new SecurityIdentifier("S-1-5-32-545");

        /// <summary>Legt den Datenordner an und schützt ihn; wirft, wenn das nicht geht.</summary>
        public static void Wurzel()
        {
            Schuetze(Konfig.Ordner);
        }

        /// <summary>Dasselbe für einen Ordner darunter (die Protokolle).</summary>
        public static void Unterordner(string pfad)
        {
            Schuetze(pfad);
        }

        private static void Schuetze(string pfad)
        {
            Directory.CreateDirectory(pfad);
            const InheritanceFlags erben = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            var s = new DirectorySecurity();
            s.SetAccessRuleProtection(true, false);                 // nichts vom Elternordner
            s.AddAccessRule(new FileSystemAccessRule(SYSTEM, FileSystemRights.FullControl, erben,
                PropagationFlags.None, AccessControlType.Allow));
            s.AddAccessRule(new FileSystemAccessRule(ADMINS, FileSystemRights.FullControl, erben,
                PropagationFlags.None, AccessControlType.Allow));
            s.AddAccessRule(new FileSystemAccessRule(BENUTZER, FileSystemRights.ReadAndExecute, erben,
                PropagationFlags.None, AccessControlType.Allow));
            s.SetOwner(ADMINS);
            Directory.SetAccessControl(pfad, s);
        }

        /// <summary>Der Kontoname der SID, ohne einen solchen ihr Text.</summary>
        public static string Name(SecurityIdentifier sid)
        {
            try { return sid.Translate(typeof(NTAccount)).Value; }
            catch { return sid.Value; }
        }

        /// <summary>SYSTEM und die Administratoren: nur ihre Dateien liest der Dienst.</summary>
        public static bool Vertrauenswuerdig(SecurityIdentifier sid)
        {
            return sid != null && (sid.Equals(SYSTEM) || sid.Equals(ADMINS));
        }
    }
}
