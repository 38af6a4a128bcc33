/*
 * Reads and writes this program's settings under HKLM in the 64-bit view, with most values in a
 * protected subkey and a few display values in the base key. It also limits the protected subkey
 * to SYSTEM and Administrators and deletes all settings. It hands out a persistent computer id,
 * checks a time-limited stop authorization and toggles the Windows fast user switching policy.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace TieMark {
    static class Reg {
        public const string Base = @"SOFTWARE\PrireVel\TieMark";
        const string Protegido = Base + @"\Protegido";

        /// <summary>
        /// The 64-bit view is used so a 32-bit process still reaches the same keys.
        /// </summary>
        static RegistryKey Hklm() { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); }

        public static string Ler(string nome) {
            try {
                using (var b = Hklm()) using (var k = b.OpenSubKey(Protegido)) {
                    if (k == null) return null;
                    object v = k.GetValue(nome);
                    // Any value type is returned as text, while a missing key, a missing value or
                    // a read error gives null.
                    return v == null ? null : v.ToString();
                }
            } catch { return null; }
        }
        public static long LerLong(string nome, long padrao = 0) {
            long v; return long.TryParse(Ler(nome), out v) ? v : padrao;
        }
        /// <summary>
        /// A null value deletes the name. Errors are not caught here and reach the caller.
        /// </summary>
        public static void Gravar(string nome, string valor) {
            using (var b = Hklm()) using (var k = b.CreateSubKey(Protegido)) {
                if (valor == null) k.DeleteValue(nome, false);
                else k.SetValue(nome, valor, RegistryValueKind.String);
            }
        }
        public static int LerLocal(string nome, int padrao) {
            try {
                using (var b = Hklm()) using (var k = b.OpenSubKey(Base)) {
                    if (k == null) return padrao;
                    object v = k.GetValue(nome);
                    // Only DWORD values are accepted, so a string such as "20" returns padrao.
                    return v is int ? (int)v : padrao;
                }
            } catch { return padrao; }
        }

        public static void Proteger() {
            using (var b = Hklm())
            using (var k = b.CreateSubKey(Protegido, RegistryKeyPermissionCheck.ReadWriteSubTree)) {
                var ac = new RegistrySecurity();
                // Inherited rules are removed without copying, leaving just the two rules below,
                // which subkeys inherit.
                ac.SetAccessRuleProtection(true, false);
                foreach (WellKnownSidType t in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                    ac.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(t, null),
                        RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None,
                        AccessControlType.Allow));
                k.SetAccessControl(ac);
            }
        }

        public static void ApagarTudo() {
            // Removes the whole base tree, protected subkey included.
            try { using (var b = Hklm()) b.DeleteSubKeyTree(Base, false); }
            catch (Exception e) { Log.Gravar("apagar registro: " + e.Message); }
        }

        public static string Id() {
            string v = Ler("Id");
            // The first call creates a GUID and stores it, so later calls return the same id.
            if (string.IsNullOrEmpty(v)) { v = Guid.NewGuid().ToString(); Gravar("Id", v); }
            return v;
        }

        public static bool ParadaAutorizada(int segundos) {
            long v = LerLong("ParadaAutorizada", 0);
            // Example: a stored 1000 with now at 1030 passes with segundos 60. The check works in
            // both directions, so a stored time up to 60 s ahead also passes.
            return v > 0 && Math.Abs(Programa.Agora - v) <= segundos;
        }

        // Politica HideFastUserSwitching em HKLM. So remove se tiver sido definida por nos.
        public static bool AplicarTrocaRapida(bool bloquear) {
            using (var b = Hklm())
            using (var k = b.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System")) {
                object v = k.GetValue("HideFastUserSwitching");
                bool ligado = v is int && (int)v == 1;
                // The marker is written only when this call turns the policy on, and it gates the
                // removal below. The result is true only when something changed.
                if (bloquear && !ligado) { k.SetValue("HideFastUserSwitching", 1, RegistryValueKind.DWord); Gravar("HfusDefinido", "1"); return true; }
                if (!bloquear && ligado && Ler("HfusDefinido") == "1") { k.DeleteValue("HideFastUserSwitching", false); Gravar("HfusDefinido", null); return true; }
            }
            return false;
        }
    }
}
